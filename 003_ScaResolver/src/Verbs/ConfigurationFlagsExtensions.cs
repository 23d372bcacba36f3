/*
 * Builds one ScaResolverConfiguration in stages from a verb's parsed flags and the ini
 * configuration. FromCommonFlags creates the object, and WithScanFlags and WithCloudFlags set more
 * fields on that same object and return it, so a verb chains them with FromCommonFlags first. For
 * each setting the code picks one of three sources: the flag with the ini as fallback, the flag
 * alone, or the ini alone.
 */
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.Configuration;

namespace ScaResolver.Verbs
{
    /// <summary>
    /// Fills a run configuration from a verb's flags; a flag that is given wins over the ini value.
    /// </summary>
    internal static class ConfigurationFlagsExtensions
    {
        /// <summary>
        /// Mode comes from the caller. LogLevel and LogsDirectory fall back twice, so with neither
        /// a flag nor an ini value a run logs at Info into "logs". Quiet, BypassExitCode and the
        /// SAST project id and name come only from the flags. The three minute limits come only
        /// from the ini.
        /// </summary>
        internal static ScaResolverConfiguration FromCommonFlags(this CommonConfigurationFlags flags,
            IScaResolverConfiguration ini, ExecutionMode mode) => new()
        {
            Mode = mode,
            ProjectName = flags.ProjectName ?? ini.ProjectName,
            LogLevel = flags.LogLevel ?? ini.LogLevel ?? LogLevel.Info,
            LogsDirectory = flags.LogsDirectory ?? ini.LogsDirectory ?? "logs",
            Quiet = flags.Quiet,
            BypassExitCode = flags.BypassExitCode,
            OldResultsThresholdMinutes = ini.OldResultsThresholdMinutes,
            EngineResultsSendTimeOutMinutes = ini.EngineResultsSendTimeOutMinutes,
            EngineResultsReceiveTimeOutMinutes = ini.EngineResultsReceiveTimeOutMinutes,
            SastServer = flags.SastServer ?? ini.SastServer,
            SastUserName = flags.SastUserName ?? ini.SastUserName,
            SastPassword = flags.SastPassword ?? ini.SastPassword,
            SastProjectId = flags.SastProjectId,
            SastProjectName = flags.SastProjectName
        };

        /// <summary>
        /// Only ScanPath and ExcludePatterns fall back to the ini. Every other field is copied from
        /// the flags as it is, so a flag left unset overwrites any earlier value with the flag's
        /// default.
        /// </summary>
        internal static ScaResolverConfiguration WithScanFlags(this ScaResolverConfiguration config,
            ScanConfigurationFlags flags, IScaResolverConfiguration ini)
        {
            config.ScanPath = flags.ScanPath ?? ini.ScanPath;
            config.ExcludePatterns = flags.ExcludePatterns ?? ini.ExcludePatterns;
            config.OverrideDefaultExcludes = flags.OverrideDefaultExcludes;
            config.IgnoreDevDependencies = flags.IgnoreDevDependencies;
            config.PythonVersion = flags.PythonVersion;
            config.ExtractArchives = flags.ExtractArchives;
            config.ExtractDepth = flags.ExtractDepth;
            config.AdditionalScanArguments = flags.AdditionalScanArguments;
            config.GradleDevDependenciesScopes = flags.GradleDevDependenciesScopes;
            config.GradlePluginDependenciesScopes = flags.GradlePluginDependenciesScopes;
            config.GradleIncludeScopes = flags.GradleIncludeScopes;
            config.GradleExcludedScopes = flags.GradleExcludedScopes;
            config.GradleModulesToIgnore = flags.GradleModulesToIgnore;
            config.GradleModulesToInclude = flags.GradleModulesToInclude;
            config.ShouldUseNewTreeStructure = flags.ShouldUseNewTreeStructure;
            config.Proxies = flags.Proxies;
            config.EnableContainerScan = flags.EnableContainerScan;
            config.NugetCliPath = flags.NugetCliPath;
            config.IvyReportTarget = flags.IvyReportTarget;
            config.IvyReportFilesDir = flags.IvyReportFilesDir;
            return config;
        }

        /// <summary>
        /// Every field here, the Password included, falls back to the ini when its flag is null.
        /// Taking IScaConfigurationFlags lets both the online and upload verb flags pass through
        /// this one method.
        /// </summary>
        internal static ScaResolverConfiguration WithCloudFlags(this ScaResolverConfiguration config,
            IScaConfigurationFlags flags, IScaResolverConfiguration ini)
        {
            config.ScaAppUrl = flags.ScaAppUrl ?? ini.ScaAppUrl;
            config.ApiUrl = flags.ApiUrl ?? ini.ApiUrl;
            config.AccessControlUrl = flags.AccessControlUrl ?? ini.AccessControlUrl;
            config.ProxyUrl = flags.ProxyUrl ?? ini.ProxyUrl;
            config.Account = flags.Account ?? ini.Account;
            config.Username = flags.Username ?? ini.Username;
            config.Password = flags.Password ?? ini.Password;
            config.SsoProviderName = flags.SsoProviderName ?? ini.SsoProviderName;
            config.ReportPath = flags.ReportPath ?? ini.ReportPath;
            config.ReportType = flags.ReportType ?? ini.ReportType;
            config.ReportContent = flags.ReportContent ?? ini.ReportContent;
            config.ReportExtension = flags.ReportExtension ?? ini.ReportExtension;
            config.SeverityThreshold = flags.SeverityThreshold ?? ini.SeverityThreshold;
            return config;
        }
    }
}
