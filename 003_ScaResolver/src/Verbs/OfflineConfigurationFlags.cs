/*
 * Declares the offline verb's two extra options and maps the verb onto a run configuration by
 * chaining the common and scan steps, with no cloud step. It then copies the two result paths from
 * the flags, without an ini fallback, so either may stay null.
 */
using CommandLine;
using ScaResolver.Configuration;

namespace ScaResolver.Verbs.Offline
{
    [Verb("offline", HelpText = "Resolve the folder and save the result to a file, without the cloud.")]
    public sealed class OfflineConfigurationFlags : ScanConfigurationFlags
    {

        [Option('r', "resolver-result-path", HelpText = "The file the resolver result is saved to.")]
        public string ResolverResultPath { get; set; }

        [Option("sast-result-path", HelpText = "The file the SAST result is saved to; SAST runs only when it is given.")]
        public string SastResultPath { get; set; }
    }

    public static class OfflineExecutionModeExtensions
    {
        public static ScaResolverConfiguration HandleConfigurationFlags(OfflineConfigurationFlags flags,
            IScaResolverConfiguration iniConfiguration)
        {
            var config = flags.FromCommonFlags(iniConfiguration, ExecutionMode.Offline)
                .WithScanFlags(flags, iniConfiguration);
            config.ResolverResultPath = flags.ResolverResultPath;
            config.SastResultPath = flags.SastResultPath;
            return config;
        }
    }
}
