/*
 * Declares the command-line options for CommandLineParser: the version verb, which takes none, and
 * the option classes that scanning verbs build on. CommonConfigurationFlags holds what every
 * scanning verb shares, and ScanConfigurationFlags adds the options of verbs that resolve a source
 * folder. The SAST properties are plain in CommonConfigurationFlags. Their option names and help
 * sit on ISastConfigurationFlags, which it implements, and the cloud options are declared the same
 * way on IScaConfigurationFlags. An option that is not given leaves its property at the C#
 * default: null, false or 0.
 */
using CommandLine;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using ScaResolver.Configuration;

namespace ScaResolver.Verbs
{
    [Verb("version", HelpText = "Prints the tool's version.")]
    public sealed class VersionConfigurationFlags
    {
    }

    /// <summary>
    /// The options every scanning verb takes, SAST among them.
    /// </summary>
    public abstract class CommonConfigurationFlags : ISastConfigurationFlags
    {
        /// <summary>
        /// Declared without attributes; the Option attributes on ISastConfigurationFlags describe
        /// these properties.
        /// </summary>
        public string SastServer { get; set; }
        public string SastUserName { get; set; }
        public string SastPassword { get; set; }
        public string SastProjectId { get; set; }
        public string SastProjectName { get; set; }

        [Option('c', "config-path", HelpText = "Configuration file path, instead of Configuration.ini beside the executable.")]
        public string ConfigFileLocation { get; set; }

        [Option('n', "project-name", HelpText = "The project name.")]
        public string ProjectName { get; set; }

        /// <summary>
        /// Nullable so an absent flag is null and can be told apart from an explicit Verbose, which
        /// is value 0 and would be the default of a plain LogLevel.
        /// </summary>
        [Option("log-level", HelpText = "Verbose, Debug, Info, Warning, Error or Fatal.")]
        public LogLevel? LogLevel { get; set; }

        [Option("logs-directory", HelpText = "Where log files are written; a relative path is under the executable's folder.")]
        public string LogsDirectory { get; set; }

        [Option('q', "quiet", HelpText = "Log to the log file only, not to the console.")]
        public bool Quiet { get; set; }

        [Option("bypass-exitcode", HelpText = "Always exit with 0.")]
        public bool BypassExitCode { get; set; }
    }

    /// <summary>
    /// The options of the verbs that resolve a source folder.
    /// </summary>
    public abstract class ScanConfigurationFlags : CommonConfigurationFlags
    {
        [Option('s', "scan-path", HelpText = "The folder to scan.")]
        public string ScanPath { get; set; }

        [Option('e', "excludes", HelpText = "Comma-separated file patterns to leave out.")]
        public string ExcludePatterns { get; set; }

        /// <summary>
        /// This and the other bool options are switches: present means true, absent false, and they
        /// take no value.
        /// </summary>
        [Option("override-default-excludes", HelpText = "Do not leave out the default excluded folders.")]
        public bool OverrideDefaultExcludes { get; set; }

        [Option("ignore-dev-dependencies", HelpText = "Leave out development dependencies.")]
        public bool IgnoreDevDependencies { get; set; }

        /// <summary>
        /// Nullable like LogLevel: null means no version was chosen, as distinct from the enum's
        /// first value.
        /// </summary>
        [Option("python-version", HelpText = "Python2 or Python3.")]
        public PythonVersion? PythonVersion { get; set; }

        [Option("extract-archives", HelpText = "Scan inside archives.")]
        public bool ExtractArchives { get; set; }

        /// <summary>
        /// Not nullable, so an absent flag and an explicit 0 both give 0.
        /// </summary>
        [Option("extract-depth", HelpText = "How deep nested archives are extracted.")]
        public int ExtractDepth { get; set; }

        [Option("additional-scan-arguments", HelpText = "Arguments handed on to the package managers.")]
        public string AdditionalScanArguments { get; set; }

        /// <summary>
        /// The Gradle, container, NuGet and Ivy options carry no help text, so the help screen
        /// shows only their names.
        /// </summary>
        [Option("gradle-dev-dependencies-scopes")]
        public string GradleDevDependenciesScopes { get; set; }

        [Option("gradle-plugin-dependencies-scopes")]
        public string GradlePluginDependenciesScopes { get; set; }

        [Option("gradle-include-scopes")]
        public string GradleIncludeScopes { get; set; }

        [Option("gradle-excluded-scopes")]
        public string GradleExcludedScopes { get; set; }

        [Option("gradle-modules-to-ignore")]
        public string GradleModulesToIgnore { get; set; }

        [Option("gradle-modules-to-include")]
        public string GradleModulesToInclude { get; set; }

        [Option("use-new-tree-structure", HelpText = "Resolve into the new dependency tree.")]
        public bool ShouldUseNewTreeStructure { get; set; }

        [Option("proxies", HelpText = "Proxies handed on to the package managers.")]
        public string Proxies { get; set; }

        [Option("enable-container-scan")]
        public bool EnableContainerScan { get; set; }

        [Option("nuget-cli-path")]
        public string NugetCliPath { get; set; }

        [Option("ivy-report-target")]
        public string IvyReportTarget { get; set; }

        [Option("ivy-report-files-dir")]
        public string IvyReportFilesDir { get; set; }
    }

    /// <summary>
    /// A class that implements this interface gets these option names for its SAST properties, as
    /// CommonConfigurationFlags does.
    /// </summary>
    public interface ISastConfigurationFlags
    {
        [Option("sast-server", HelpText = "The SAST server's URL.")]
        string SastServer { get; set; }

        [Option("sast-username", HelpText = "The SAST user.")]
        string SastUserName { get; set; }

        [Option("sast-password", HelpText = "The SAST user's password.")]
        string SastPassword { get; set; }

        [Option("sast-project-id", HelpText = "The SAST project's id.")]
        string SastProjectId { get; set; }

        [Option("sast-project-name", HelpText = "The SAST project's name.")]
        string SastProjectName { get; set; }
    }
}

namespace ScaResolver.CommandLineArgs.CloudConfiguration
{
    public interface IScaConfigurationFlags
    {
        [Option("sca-app-url", HelpText = "The cloud web application's URL, for the report link.")]
        string ScaAppUrl { get; set; }

        [Option("api-url", HelpText = "The cloud service's API URL.")]
        string ApiUrl { get; set; }

        [Option("access-control-url", HelpText = "The cloud access control URL.")]
        string AccessControlUrl { get; set; }

        /// <summary>
        /// ClientProxyService uses no proxy when the ProxyUrl it reads is empty or whitespace.
        /// </summary>
        [Option("proxy-url", HelpText = "The proxy for the calls to the cloud service.")]
        string ProxyUrl { get; set; }

        [Option('a', "account", HelpText = "The cloud account.")]
        string Account { get; set; }

        [Option('u', "username", HelpText = "The cloud user.")]
        string Username { get; set; }

        /// <summary>
        /// EnvironmentVariableResolver also accepts ${NAME} and %NAME%. The whole value must be the
        /// reference, and an unset variable leaves the text as typed.
        /// </summary>
        [Option('p', "password", HelpText = "The cloud user's password, or an environment variable as $NAME.")]
        string Password { get; set; }

        /// <summary>
        /// Takes precedence over username and password at sign-in, which then sends neither.
        /// </summary>
        [Option("sso-provider", HelpText = "Sign in through this SSO provider instead of a password.")]
        string SsoProviderName { get; set; }

        [Option("report-path", HelpText = "Folder to download the reports to.")]
        string ReportPath { get; set; }

        /// <summary>
        /// RiskReportExporter splits this on commas and spaces alike, and downloads nothing when it
        /// or report-path is empty.
        /// </summary>
        [Option("report-type", HelpText = "Comma-separated report types to download.")]
        string ReportType { get; set; }

        [Option("report-content", HelpText = "What the reports hold.")]
        string ReportContent { get; set; }

        /// <summary>
        /// Split like report-type; json is used when it is not given, and the case is lowered only
        /// for the saved file's extension.
        /// </summary>
        [Option("report-extension", HelpText = "Comma-separated report formats.")]
        string ReportExtension { get; set; }

        /// <summary>
        /// With 0 high and 3 medium findings, High is not reached while Medium and Low are.
        /// </summary>
        [Option("severity-threshold", HelpText = "Low, Medium or High; exit with 6 when reached.")]
        string SeverityThreshold { get; set; }
    }
}
