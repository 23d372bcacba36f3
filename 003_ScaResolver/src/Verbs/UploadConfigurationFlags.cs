/*
 * Declares the upload verb, which starts from a saved resolver result instead of a folder scan. It
 * maps the verb onto a run configuration by chaining only the common and cloud steps, so no scan
 * field such as ScanPath is set. It then copies the three paths from the flags.
 */
using CommandLine;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.Configuration;

namespace ScaResolver.Verbs.Upload
{
    [Verb("upload", HelpText = "Upload a resolver result saved by the offline verb and analyse it in the cloud.")]
    public sealed class UploadConfigurationFlags : CommonConfigurationFlags, IScaConfigurationFlags
    {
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

        /// <summary>
        /// Because this option is Required, the command-line parser reports an error when it is
        /// missing. ManifestsPath and SastResultPath may stay null.
        /// </summary>
        [Option('r', "resolver-result-path", Required = true, HelpText = "The saved resolver result.")]
        public string ResolverResultPath { get; set; }

        [Option("manifests-path", HelpText = "The scanned folder, to upload its manifest files.")]
        public string ManifestsPath { get; set; }

        [Option("sast-result-path", HelpText = "A saved SAST result; without it SAST runs afresh.")]
        public string SastResultPath { get; set; }
    }

    public static class UploadExecutionModeExtensions
    {
        public static ScaResolverConfiguration HandleConfigurationFlags(UploadConfigurationFlags flags,
            IScaResolverConfiguration iniConfiguration)
        {
            var config = flags.FromCommonFlags(iniConfiguration, ExecutionMode.Upload)
                .WithCloudFlags(flags, iniConfiguration);
            config.ResolverResultPath = flags.ResolverResultPath;
            config.ManifestsPath = flags.ManifestsPath;
            config.SastResultPath = flags.SastResultPath;
            return config;
        }
    }
}
