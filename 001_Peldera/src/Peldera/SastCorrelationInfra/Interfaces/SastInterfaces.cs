/*
 * Contracts for running SAST scans and fetching their results. ISastClientConfiguration supplies
 * timing, retry, proxy and language settings. IClientsProvider builds a REST client and a SOAP
 * audit-service client for a base URL and web proxy. ISastServerProvider reads exploitable-path
 * results from a SAST server. ISastProxyProvider starts scans from a scan request or a sources
 * path, while ISastProxyClient works with an already zipped payload and a language list.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Peldera.SastCorrelationInfra.Model;
using RestSharp;

namespace Peldera.SastCorrelationInfra.Interfaces
{
    public interface ISastClientConfiguration
    {
        int OldResultsThresholdMinutes { get; }
        int EngineResultsSendTimeOut { get; }
        int EngineResultsReceiveTimeOut { get; }
        string SastProxyHost { get; }
        string SastProxyApiVersion { get; }
        int StatusCheckIntervalInSeconds { get; }
        int ScanTimeoutInMinutes { get; }
        int Retries { get; }
        bool UseSastEngineDiscovery { get; }

        /// <summary>
        /// The languages left out of every scan.
        /// </summary>
        SastSupportedLanguages[] GetLanguagesArray();
    }

    public interface IClientsProvider
    {
        /// <summary>
        /// Both factory methods take the web proxy explicitly, so each client is built for one base
        /// URL and proxy pair.
        /// </summary>
        RestClient GetRestApiClient(string baseUrl, IWebProxy webProxy);

        ResultsServiceReference.CxAuditWebServiceSoap GetWcfClient(string baseUrl, IWebProxy webProxy);
    }

    public interface ISastServerProvider
    {
        Task<bool> TryGetExploitablePathResultsAsync(SastServerSettings settings, Action<string> results);

        Task<string> GetExploitablePathResultsAsync(SastServerSettings settings, string projectId);
    }

    public interface ISastProxyProvider
    {
        /// <summary>
        /// The overloads differ in their input, a request carrying server settings or a sources
        /// path, and in whether the caller supplies the scan id.
        /// </summary>
        Task<string> RunSastProxyScanAsync(SastProxyScanRequest scanRequest, CancellationToken cancellationToken = default);

        Task<string> RunSastProxyScanAsync(string sourcesPath, CancellationToken cancellationToken);

        Task<string> RunSastProxyScanAsync(SastProxyScanRequest scanRequest, CancellationToken cancellationToken, Guid scanId);

        Task<string> RunSastProxyScanAsync(string sourcesPath, CancellationToken cancellationToken, Guid scanId);

        Task CreateSastProxyPackageScanAsync(string sourcesPath, string packageId, CancellationToken cancellationToken);
    }

    public interface ISastProxyClient
    {
        /// <summary>
        /// Takes the sources as zip bytes plus the languages, unlike ISastProxyProvider, which
        /// takes a path or request.
        /// </summary>
        Task<string> RunSastProxyScanAsync(byte[] scanZipFile, SastSupportedLanguages[] sastSupportedLanguages,
            Guid scanId, CancellationToken cancellationToken);

        Task CreateSastProxyPackageScanAsync(byte[] scanZipFile, string packageId, SastSupportedLanguages[] languages,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns a bool, so a failed publish can be reported without an exception.
        /// </summary>
        Task<bool> PublishSastResultsAsync(Guid scanId, SastResultsDto sastResultsDto, CancellationToken cancellationToken);
    }
}
