/*
 * Holds the settings of one run: two enums, three read-only views and the mutable
 * ScaResolverConfiguration that stores the merged values. The class implements
 * IMultiSourceConfiguration and IScaAppClientConfiguration, so one object can be passed wherever
 * either view is asked for. ScaAppConnection and ClientProxyService are among the code that takes
 * it, and they read only IScaAppClientConfiguration. IScaResolverConfiguration is not implemented
 * by the class. It shares many property names with it but keeps LogLevel nullable, so a level
 * absent from the ini file can be told apart from one that is set.
 */
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace ScaResolver.Configuration
{
    public enum ExecutionMode
    {
        Online,
        Offline,
        Upload
    }

    /// <summary>
    /// Ordered from the most to the least verbose; the names are handed to the logger as they are.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Verbose is value 0, so a LogLevel property that is never assigned holds Verbose, the
        /// chattiest level.
        /// </summary>
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// The values that come from the command line or, when the flag is not given, from the ini file.
    /// </summary>
    public interface IMultiSourceConfiguration
    {
        string SsoProviderName { get; }
        string Account { get; }
        string Username { get; }
        string Password { get; }
        string SaveEvidencePath { get; }
        bool DisableEvidenceCloudAnalysis { get; }
        /// <summary>
        /// Not nullable, unlike the ini view's LogLevel, so this view always yields a level.
        /// </summary>
        LogLevel LogLevel { get; }
    }

    /// <summary>
    /// Where the cloud service is and how to reach it, and the SAST timeouts handed to the SAST clients.
    /// </summary>
    public interface IScaAppClientConfiguration
    {
        string ApiUrl { get; }
        string AccessControlUrl { get; }
        string ProxyUrl { get; }
        int OldResultsThresholdMinutes { get; }
        int EngineResultsSendTimeOutMinutes { get; }
        int EngineResultsReceiveTimeOutMinutes { get; }
    }

    /// <summary>
    /// The defaults read from Configuration.ini; a key missing there leaves the property at its default.
    /// </summary>
    public interface IScaResolverConfiguration
    {
        string ScaAppUrl { get; }
        string ApiUrl { get; }
        string AccessControlUrl { get; }
        string ProxyUrl { get; }
        string Account { get; }
        string Username { get; }
        string Password { get; }
        string SsoProviderName { get; }
        string ProjectName { get; }
        string ScanPath { get; }
        string ExcludePatterns { get; }
        string LogsDirectory { get; }
        /// <summary>
        /// Nullable so a key absent from the ini file reads as null instead of Verbose.
        /// </summary>
        LogLevel? LogLevel { get; }
        string ReportPath { get; }
        string ReportType { get; }
        string ReportContent { get; }
        string ReportExtension { get; }
        string SeverityThreshold { get; }
        string SastServer { get; }
        string SastUserName { get; }
        string SastPassword { get; }
        int OldResultsThresholdMinutes { get; }
        int EngineResultsSendTimeOutMinutes { get; }
        int EngineResultsReceiveTimeOutMinutes { get; }
    }

    /// <summary>
    /// The configuration of one run, flags merged over the ini defaults by the verb's handler.
    /// </summary>
    public sealed class ScaResolverConfiguration : IMultiSourceConfiguration, IScaAppClientConfiguration
    {
        /// <summary>
        /// Online is the enum's first value, so a Mode never assigned is Online.
        /// </summary>
        public ExecutionMode Mode { get; set; }
        public string ScanPath { get; set; }
        public string ProjectName { get; set; }
        public string ScaAppUrl { get; set; }
        /// <summary>
        /// These three URLs also satisfy IScaAppClientConfiguration. ScaAppConnection builds its
        /// access-control and API REST clients from AccessControlUrl and ApiUrl. ClientProxyService
        /// builds the proxy from ProxyUrl, or none when it is empty or whitespace.
        /// </summary>
        public string ApiUrl { get; set; }
        public string AccessControlUrl { get; set; }
        public string ProxyUrl { get; set; }
        public bool BypassExitCode { get; set; }

        public string ExcludePatterns { get; set; }
        public bool OverrideDefaultExcludes { get; set; }
        public bool IgnoreDevDependencies { get; set; }
        /// <summary>
        /// Null when no Python version was chosen, matching the nullable flag of the same name.
        /// </summary>
        public PythonVersion? PythonVersion { get; set; }
        public bool ExtractArchives { get; set; }
        public int ExtractDepth { get; set; }
        public string AdditionalScanArguments { get; set; }
        public string GradleDevDependenciesScopes { get; set; }
        public string GradlePluginDependenciesScopes { get; set; }
        public string GradleIncludeScopes { get; set; }
        public string GradleExcludedScopes { get; set; }
        public string GradleModulesToIgnore { get; set; }
        public string GradleModulesToInclude { get; set; }
        public bool ShouldUseNewTreeStructure { get; set; }
        public string Proxies { get; set; }
        public bool EnableContainerScan { get; set; }
        public string NugetCliPath { get; set; }
        public string IvyReportTarget { get; set; }
        public string IvyReportFilesDir { get; set; }

        public string SaveEvidencePath { get; set; }
        public bool DisableEvidenceCloudAnalysis { get; set; }
        public bool NoUploadManifest { get; set; }
        public string ResolverResultPath { get; set; }
        public string ManifestsPath { get; set; }

        public string ReportPath { get; set; }
        public string ReportType { get; set; }
        public string ReportContent { get; set; }
        public string ReportExtension { get; set; }
        /// <summary>
        /// ScanRiskCalculator accepts Low, Medium or High in any case with spaces trimmed, and
        /// throws ArgumentException on any other non-blank text.
        /// </summary>
        public string SeverityThreshold { get; set; }

        public string SastUserName { get; set; }
        public string SastPassword { get; set; }
        public string SastServer { get; set; }
        public string SastProjectId { get; set; }
        public string SastProjectName { get; set; }
        public string SastResultPath { get; set; }

        /// <summary>
        /// SsoProviderName decides the sign-in: when AccessControlCredentials carries it non-empty,
        /// AuthenticateAsync sends the sso grant and no username or password.
        /// </summary>
        public string SsoProviderName { get; set; }
        public string Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public string LogsDirectory { get; set; }
        public bool Quiet { get; set; }
        public LogLevel LogLevel { get; set; }

        public int OldResultsThresholdMinutes { get; set; }
        public int EngineResultsSendTimeOutMinutes { get; set; }
        public int EngineResultsReceiveTimeOutMinutes { get; set; }
    }
}
