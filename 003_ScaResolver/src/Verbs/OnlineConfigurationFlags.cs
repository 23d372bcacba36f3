/*
 * Declares the default online verb, whose flags cover both scanning and the cloud. It maps them
 * onto a run configuration by chaining the common, scan and cloud steps in that order, then copies
 * three online-only settings.
 */
using CommandLine;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.Configuration;

namespace ScaResolver.Verbs.Online
{
    [Verb("online", isDefault: true, HelpText = "Resolve the folder and analyse it in the cloud (the default).")]
    public sealed class OnlineConfigurationFlags : ScanConfigurationFlags, IScaConfigurationFlags
    {
        /// <summary>
        /// These thirteen properties implement IScaConfigurationFlags and carry no Option attribute
        /// in this class. WithCloudFlags reads them, with each null falling back to the ini.
        /// </summary>
        public string ScaAppUrl { get; set; }
        public string ApiUrl { get; set; }
        public string AccessControlUrl { get; set; }
        public string ProxyUrl { get; set; }
        public string Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SsoProviderName { get; set; }
        public string ReportPath { get; set; }
        public string ReportType { get; set; }
        public string ReportContent { get; set; }
        public string ReportExtension { get; set; }
        public string SeverityThreshold { get; set; }

        [Option("save-evidence-path", HelpText = "Also save the resolved packages to this file.")]
        public string SaveEvidencePath { get; set; }

        /// <summary>
        /// Being a bool, this option is false when left out, as is NoUploadManifest.
        /// </summary>
        [Option('l', "disable-cloud-analysis", HelpText = "Only resolve and save the evidence, no cloud analysis.")]
        public bool DisableEvidenceCloudAnalysis { get; set; }

        [Option("no-upload-manifest", HelpText = "Do not upload the manifest files.")]
        public bool NoUploadManifest { get; set; }
    }

    public static class OnlineExecutionModeExtensions
    {
        public static ScaResolverConfiguration HandleConfigurationFlags(OnlineConfigurationFlags flags,
            IScaResolverConfiguration iniConfiguration)
        {
            var config = flags.FromCommonFlags(iniConfiguration, ExecutionMode.Online)
                .WithScanFlags(flags, iniConfiguration)
                .WithCloudFlags(flags, iniConfiguration);
            // These three come from the flags alone, with no ini fallback.
            config.SaveEvidencePath = flags.SaveEvidencePath;
            config.DisableEvidenceCloudAnalysis = flags.DisableEvidenceCloudAnalysis;
            config.NoUploadManifest = flags.NoUploadManifest;
            return config;
        }
    }
}
