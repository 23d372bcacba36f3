/*
 * Turns command-line arguments into a ScaResolverConfiguration for one of three scan verbs
 * (online, offline, upload), or prints version or help text and ends the process. The arguments
 * are first normalised: -h becomes --help and underscores in option names become dashes. They are
 * then parsed against four verb flag types. The handler for the matched verb picks a configuration
 * source and passes the flags and that configuration to the verb's extension method to build the
 * result. Parse failures other than help or version become an ArgumentException whose message is
 * the generated help text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;
using CommandLine.Text;
using Config.Net;
using ScaResolver.Verbs;
using ScaResolver.Verbs.Offline;
using ScaResolver.Verbs.Online;
using ScaResolver.Verbs.Upload;


namespace ScaResolver.Configuration
{
    public static class CliConfigurationProvider
    {
        private const string ConfigurationFile = "Configuration.ini";

        /// <summary>
        /// Generates the scan operation from diffirent configuration file default sources.
        /// First source in prioritized:
        /// 1. Commandline arguments - Take priority over than other sources if it exists.
        /// 2. <see cref="IScaResolverConfiguration"/> - Config.Net implementation that binds to the configuration file.
        /// </summary>
        public static ScaResolverConfiguration GenerateExecutionOptions(
            string[] args,
            IScaResolverConfiguration? configuration = null)
        {
            try
            {
                var options = new ScaResolverConfiguration();
                var parserResult = GetParsedArgs(args);

                // At most one WithParsed callback runs, for the verb that was parsed, and it
                // replaces the default options. The version verb and help requests end the process
                // through Environment.Exit, so they never reach the return below.
                parserResult
                    .WithParsed<OnlineConfigurationFlags>(flags =>
                        options = OnlineCommandLineFlagsHandler(configuration, flags))
                    .WithParsed<OfflineConfigurationFlags>(flags =>
                        options = OfflineCommandLineFlagsHandler(configuration, flags))
                    .WithParsed<UploadConfigurationFlags>(flags =>
                        options = UploadCommandLineFlagsHandler(configuration, flags))
                    .WithParsed<VersionConfigurationFlags>(HandleVersion)
                    .WithNotParsed(errors => HandleHelpAndVersionOutput(errors, parserResult));
                
                return options;
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the wrapped exception so callers see the underlying error type rather
                // than the reflection wrapper.
                throw e.InnerException!;
            }
        }

        private static ScaResolverConfiguration OnlineCommandLineFlagsHandler(
            IScaResolverConfiguration? configuration,
            OnlineConfigurationFlags flags)
        {
            // A configuration passed in explicitly wins over any file. Otherwise the flag's config
            // file location is used, and the ini next to the executable only when that flag is
            // null. The offline and upload handlers use the same precedence.
            var actualConfiguration = configuration ??
                                      LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());

            return OnlineExecutionModeExtensions.HandleConfigurationFlags(flags, actualConfiguration);
        }
        
        private static ScaResolverConfiguration OfflineCommandLineFlagsHandler(
            IScaResolverConfiguration? configuration,
            OfflineConfigurationFlags flags)
        {
            var actualConfiguration = configuration ??
                                      LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());

            return OfflineExecutionModeExtensions.HandleConfigurationFlags(flags, actualConfiguration);
        }
        
        private static ScaResolverConfiguration UploadCommandLineFlagsHandler(
            IScaResolverConfiguration? configuration,
            UploadConfigurationFlags flags)
        {
            var actualConfiguration = configuration ??
                                      LoadConfiguration(flags.ConfigFileLocation ?? GetDefaultConfigurationPath());

            return UploadExecutionModeExtensions.HandleConfigurationFlags(flags, actualConfiguration);
        }

        private static IScaResolverConfiguration LoadConfiguration(string path)
        {
            // Config.Net builds an object implementing the interface whose properties are read
            // from the ini file at the given path.
            return new ConfigurationBuilder<IScaResolverConfiguration>()
                .UseIniFile(path)
                .Build();
        }

        private static string GetDefaultConfigurationPath()
        {
            // For an executable at /opt/tool/resolver this yields /opt/tool/Configuration.ini. If
            // MainModule is null, GetDirectoryName(null) gives null, and the empty-string fallback
            // leaves the bare file name, resolved against the current directory.
            var location = Process.GetCurrentProcess().MainModule?.FileName;
            return Path.Combine(Path.GetDirectoryName(location) ?? string.Empty, ConfigurationFile);
        }

        private static ParserResult<object> GetParsedArgs(string[] args)
        {
            // Workaround for argument parsing since it doesn't handle all possible naming conventions.
            var arguments = args.Select((arg, _) =>
            {
                if (arg == "-h") // Allow -h as well as --help
                    return "--help";

                // Only dash-prefixed tokens are rewritten. Example: "--project_name=my_app" splits
                // on the first '=' into "--project_name" and "my_app" and becomes
                // "--project-name=my_app", so underscores in the value survive. The split limit of
                // 2 also keeps any further '=' inside the value.
                if (arg.StartsWith("-"))
                {
                    // Split on first =
                    var split = arg.Split('=', 2);

                    // Replace _-
                    var argWithReplacedSeparators = split[0].Replace("_", "-");

                    // Add = + right-hand side
                    var suffix = split.Length == 2 ? $"={split[1]}" : string.Empty;

                    return $"{argWithReplacedSeparators}{suffix}";
                }

                return arg;
            });

            var parser = new Parser(settings =>
            {
                settings.AutoHelp = true;
                // Automatic --version handling is off, so version output comes only from the
                // version verb and HandleVersion.
                settings.AutoVersion = false;
            });

            return parser.ParseArguments<OnlineConfigurationFlags, OfflineConfigurationFlags, UploadConfigurationFlags, VersionConfigurationFlags>(arguments);
        }

        private static void HandleHelpAndVersionOutput(IEnumerable<Error> errors, ParserResult<object> parserResult)
        {
            // Materialised once because the error sequence is checked more than once below.
            var errorList = errors.ToList();

            if (errorList.IsVersion())
            {
                HandleVersion();
                return;
            }

            var scaResolverVersion = GetScaResolverVersion();

            var helpText = HelpText.AutoBuild(
                parserResult,
                (HelpText ht) =>
                {
                    ht.Copyright = string.Empty;
                    ht.Heading = "DormeVia Resolver tool." + Environment.NewLine +
                                 $"Version: {scaResolverVersion}" + Environment.NewLine +
                                 $"Looking for configuration file '{ConfigurationFile}'";
                    ht.AdditionalNewLineAfterOption = false;
                    ht.AddDashesToOption = true;
                    // DefaultParsingErrorsHandler adds the parse error messages to the help text,
                    // so the exception thrown below describes what went wrong.
                    return HelpText.DefaultParsingErrorsHandler(parserResult, ht);
                },
                example => example,
                verbsIndex: true,
                maxDisplayWidth: 80);

            if (!errorList.IsHelp() && !errorList.IsVersion())
            {
                // Real parse errors, such as an unknown verb or a missing required option, reach
                // the caller as an exception carrying the full help text instead of ending the
                // process.
                throw new ArgumentException(helpText);
            }

            Console.Write(helpText);
            // A help request exits with code 0, so no configuration is returned to the caller.
            Environment.Exit(0);
        }

        private static void HandleVersion(VersionConfigurationFlags? flags = null)
        {
            var scaResolverVersion = GetScaResolverVersion();

            Console.Write($"DormeVia Resolver {scaResolverVersion}" + Environment.NewLine);
            Environment.Exit(0);
        }

        internal static string GetScaResolverVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        }
    }
}
