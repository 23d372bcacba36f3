using System;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;

namespace ScaResolver.Configuration.Sast
{
    /// <summary>
    /// The CLI sets only the three timeouts; the rest are the defaults the SAST clients are built
    /// with. The CLI reaches SAST results through the SAST server, so the proxy host is only a
    /// well-formed address for the proxy client.
    /// </summary>
    public sealed class SastClientConfiguration : ISastClientConfiguration
    {
        public int OldResultsThresholdMinutes { get; set; }
        public int EngineResultsSendTimeOut { get; set; }
        public int EngineResultsReceiveTimeOut { get; set; }
        public string SastProxyHost { get; set; } = "http://localhost:8100";
        public string SastProxyApiVersion { get; set; } = "v1";
        public int StatusCheckIntervalInSeconds { get; set; } = 5;
        public int ScanTimeoutInMinutes { get; set; } = 30;
        public int Retries { get; set; } = 3;
        public bool UseSastEngineDiscovery { get; set; }

        public SastSupportedLanguages[] GetLanguagesArray() => Array.Empty<SastSupportedLanguages>();
    }
}
