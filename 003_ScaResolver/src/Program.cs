/*
 * Runs the command-line resolver. It parses arguments into a configuration, sets up logging,
 * builds a dependency container for the chosen execution mode, and then runs an offline, upload or
 * online scan. Online and upload runs end in a shared cloud step that prints warnings and a
 * summary, downloads reports, and checks policies and the severity threshold. Failures and
 * breaking results end the process through BypassExitCode, which maps each outcome to an exit code
 * or forces zero when bypass is set. The static logger is assigned by InitLogger and must exist
 * before the container or any run step reads it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CommandLine;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication.Mvc.Autofac;
using Peldera.SastCorrelationInfra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.ScaResolver;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RestSharp.Extensions;
using ScaAppClient;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.Configuration;
using ScaResolver.Configuration.Sast;
using ScaResolver.ScanExecutor;
using ScaResolver.ScanExecutor.Sast;
using ScaResolver.Utils;
using ScaResolver.Verbs;

namespace ScaResolver
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Enables the APM extension on a throwaway application builder backed by an empty
            // service provider, before any configuration is parsed.
            new ApplicationBuilder(new ServiceCollection().BuildServiceProvider()).UseApm(null, true);

            // Starts as null so the parse-failure handlers can still call BypassExitCode; the
            // property pattern there is false for null, so those paths exit with 5.
            ScaResolverConfiguration config = null;
            try
            {
                config = CliConfigurationProvider.GenerateExecutionOptions(args);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during argument parsing exits with code 5 without printing
                // anything.
                BypassExitCode(config, 5);
                return;
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
                BypassExitCode(config, 5);
                return;
            }

            try
            {
                // InitLogger must run first: LogToolInfo, RunLogic and the container registrations
                // read the static _logger without null checks.
                InitLogger(config);

                LogToolInfo(args, config);

                RunLogic(config).Await();
            }
            catch (Exception e)
            {
                Console.WriteLine($"An unexpected error occured: {e.Message}");
                // Uses a null-conditional call because InitLogger itself may have thrown before
                // _logger was assigned.
                _logger?.Debug(e.StackTrace);
                BypassExitCode(config, 4);
            }
        }

        /// <summary>
        /// Environment.Exit terminates the process, so no caller code after this call runs. With
        /// the bypass flag the exit is always 0, whatever code was requested. Codes used in this
        /// file are 3 (authentication), 4 (general or incomplete scan), 5 (argument errors), 6
        /// (threshold), 8 (policy break) and a ScanExecutionException's own error code.
        /// </summary>
        private static void BypassExitCode(ScaResolverConfiguration config, int exitCode)
        {
            if (config is { BypassExitCode: true })
            {
                _logger?.Warning("Exit code overriden!");
                Console.WriteLine("\nExit code overriden!");
                Environment.Exit(0);
            }

            Environment.Exit(exitCode);
        }

        private static async Task RunLogic(ScaResolverConfiguration opts)
        {
            try
            {
                // The container's registrations depend on the mode: the offline executor and the
                // cloud executor are each registered only for their own modes.
                var container = CreateContainer(opts, opts.Mode);
                // Resolved in every mode because EnvironmentVariableResolver is registered
                // unconditionally, although only the upload and online paths use it.
                var environmentVariableResolver = container.Resolve<IEnvironmentVariableResolver>();

                // Any mode other than Offline or Upload, including the default, runs the online
                // scan.
                switch (opts.Mode)
                {
                    case ExecutionMode.Offline:
                        await RunOfflineLogic(container, opts);
                        break;
                    case ExecutionMode.Upload:
                        await RunUploadLogic(container, opts, environmentVariableResolver);
                        break;
                    default:
                        await RunOnlineLogic(container, opts, environmentVariableResolver);
                        break;
                }
            }
            catch (UnexpectedAuthenticationResponseException e)
            {
                _logger.Error("Error while trying to authenticate: " + e.Message);
                _logger.Debug(e.StackTrace);
                BypassExitCode(opts, 3);
            }

            catch (AuthenticationFailedException e)
            {
                _logger.Error("Error while trying to authenticate: " + e.Message);
                _logger.Debug(e.StackTrace);
                BypassExitCode(opts, 3);
            }
            catch (ScanExecutionException e)
            {
                _logger.Error(e.Message, e);
                _logger.Debug(e.StackTrace);
                // The exit code comes from the exception's ErrorCode value cast to int, not from a
                // fixed number.
                BypassExitCode(opts, (int)e.ErrorCode);
            }
            catch (ProjectCreationException e)
            {
                // We want to show to the customer only that the drive failed because of project creation problem
                _logger.Error(e.Message, e);
                _logger.Debug(e.StackTrace);
                BypassExitCode(opts, 4);
            }
            catch (Exception e)
            {
                _logger.Error($"Scan failed: {e.Message}");
                _logger.Debug(e.StackTrace);
                BypassExitCode(opts, 4);
            }
        }

        /// <summary>
        /// Authenticates, resolves and scans the local ScanPath through the cloud executor, then
        /// hands the result to RunCloudLogic. The SAST arguments here carry no SastResultPath,
        /// unlike the offline and upload paths.
        /// </summary>
        private static async Task RunOnlineLogic(IComponentContext container, ScaResolverConfiguration opts,
            IEnvironmentVariableResolver environmentVariableResolver)
            {
            var accessControlCredentials = CreateAccessControlCredentials(opts, environmentVariableResolver);
            var scanExecutor = container.Resolve<CloudScanExecutor>();
            
            _logger.Info("Starting scan from: " + opts.ScanPath);
            var scanResponse = await scanExecutor.ScanProjectAsync(
                opts.ProjectName,
                opts.ScanPath,
                GenerateScanArguments(opts),
                accessControlCredentials,
                opts.ScaAppUrl,
                opts.SaveEvidencePath,
                opts.DisableEvidenceCloudAnalysis,
                opts.NoUploadManifest,
                new SastScanArguments
                {
                    SastUserName = opts.SastUserName,
                    SastPassword = opts.SastPassword,
                    SastServer = opts.SastServer,
                    SastProjectId = opts.SastProjectId,
                    SastProjectName = opts.SastProjectName
                },
                CliConfigurationProvider.GetScaResolverVersion());

            await RunCloudLogic(container, scanResponse, opts);
        }

        /// <summary>
        /// Resolves packages locally with no credentials, report download, policy check or
        /// threshold check. The only outputs are the console summary and the optional resolver
        /// result file.
        /// </summary>
        private static async Task RunOfflineLogic(IComponentContext container, ScaResolverConfiguration opts)
        {
            var scanExecutor = container.Resolve<OfflineScanExecutor>();
            
            _logger.Info("Starting scan from: " + opts.ScanPath);
            var scanResponse = await scanExecutor.ScanProject(opts.ScanPath, opts.ResolverResultPath, 
                GenerateScanArguments(opts), 
                new SastScanArguments
                {
                    SastServer = opts.SastServer,
                    SastUserName = opts.SastUserName,
                    SastPassword = opts.SastPassword,
                    SastProjectId = opts.SastProjectId,
                    SastProjectName = opts.SastProjectName,
                    SastResultPath = opts.SastResultPath
                });
            
            _logger.Info($"Scan Id: {scanResponse.ScanId}");
            // An incomplete scan exits here (4, or 0 with bypass), so the summary is never printed
            // for it.
            if (scanResponse.ScanStatusCode != ScanStatusCode.Completed)
            {
                _logger.Info( $"Scan was not successful with status: {scanResponse.ScanStatusCode}");
                BypassExitCode(opts,4);
            }

            PrintScanSummary(scanResponse, opts);

            // Announced only for a non-blank path; a null, empty or whitespace ResolverResultPath
            // prints nothing.
            if (string.IsNullOrWhiteSpace(opts.ResolverResultPath) == false)
            {
                Console.WriteLine("Resolved packages information was saved in the " + opts.ResolverResultPath + " file.");
            }
        }

        /// <summary>
        /// Sends previously saved resolver results and manifests instead of scanning a directory.
        /// ResolverResultPath is therefore an input here, which is why it is logged as the scan
        /// source.
        /// </summary>
        private static async Task RunUploadLogic(IComponentContext container, ScaResolverConfiguration opts, 
            IEnvironmentVariableResolver environmentVariableResolver)
        {
            var accessControlCredentials = CreateAccessControlCredentials(opts, environmentVariableResolver);
            var scanExecutor = container.Resolve<CloudScanExecutor>();

            _logger.Info("Starting scan from: " + opts.ResolverResultPath);

            var scanResponse = await scanExecutor.UploadScanFromFileAsync(
                opts.ProjectName,
                opts.ScaAppUrl,
                opts.ManifestsPath,
                opts.ResolverResultPath,
                new SastScanArguments
                {
                    SastServer = opts.SastServer,
                    SastUserName = opts.SastUserName,
                    SastPassword = opts.SastPassword,
                    SastProjectId = opts.SastProjectId,
                    SastProjectName = opts.SastProjectName,
                    SastResultPath = opts.SastResultPath,
                },
                accessControlCredentials,
                CliConfigurationProvider.GetScaResolverVersion());

            await RunCloudLogic(container, scanResponse, opts);
        }

        /// <summary>
        /// The order matters because every BypassExitCode call ends the process. An incomplete scan
        /// stops before anything else. Reports are downloaded before the break checks. A policy
        /// break (exit 8) takes precedence over an exceeded threshold (exit 6).
        /// </summary>
        private static async Task RunCloudLogic(IComponentContext container, ScaAppResult reportResult, ScaResolverConfiguration opts)
        {
            _logger.Info($"Scan Id: {reportResult.ScanId}");
            if (reportResult.ScanStatusCode != ScanStatusCode.Completed)
            {
                _logger.Info( $"Scan was not successful with status: {reportResult.ScanStatusCode}");
                BypassExitCode(opts,4);
            }
            
            PrintRiskReportWarnings(reportResult.RiskReportWarnings);
            PrintScanSummary(reportResult, opts);

            var reportExporter = container.Resolve<IRiskReportExporter>();
            await reportExporter.DownloadReports(reportResult.ScanId, opts.ProjectName, opts.ReportPath,
                opts.ReportType, opts.ReportContent, opts.ReportExtension);

            if (PolicyViolationCalculator.ShouldBreakBuild(reportResult.PolicyEvaluation))
            {
                // Recomputes the same predicate ShouldBreakBuild uses, so the list names exactly
                // the policies that triggered the break.
                var policyViolated = reportResult.PolicyEvaluation.Where(p => p.IsViolated && (p.Actions?.BreakBuild ?? false)).ToList();
                // Two or more matches give "policies"; exactly one gives "policy". The heading
                // capitalises it, so two violations log "Policies violated!".
                var pluralityAction = policyViolated.Count > 1 ? "policies" : "policy";
                _logger.Warning($"{pluralityAction.ToPascalCase(CultureInfo.InvariantCulture)} violated! Scan indicates your project is violating defined {pluralityAction} with breaking build");

                foreach (var policy in policyViolated)
                {
                    _logger.Warning($"{policy.Name} violated!");
                }

                BypassExitCode(opts, 8);
            }

            // The comparison itself lives in ScanRiskCalculator; this step only reports and exits
            // with 6 when it returns true.
            if (ScanRiskCalculator.IsThresholdExceeded(reportResult.RiskReportSummary, opts.SeverityThreshold))
            {
                _logger.Warning(
                    $"Threshold exceeded! Scan indicates your project has vulnerabilities with severity {opts.SeverityThreshold}, exceeding your predefined threshold." +
                    $"Review report for more detailed information");
                BypassExitCode(opts, 6);
            }
        }

        /// <summary>
        /// Builds the resolution settings shared by the online and offline paths. Local dependency
        /// resolution is always on and partial results are always off; the remaining fields copy
        /// the configuration.
        /// </summary>
        private static ScanArguments GenerateScanArguments(ScaResolverConfiguration opts)
        {
            return new ScanArguments
            {
                ShouldResolveDependenciesLocally = true,
                ExcludePatterns = new ScanFilePattern(opts.ExcludePatterns),
                OverrideDefaultExcludePattern = opts.OverrideDefaultExcludes,
                ShouldResolvePartialResults = false,
                IgnoreDevDependencies = opts.IgnoreDevDependencies,
                ProjectRelativePathsToPythonVersionsMapping = opts.PythonVersion != null ? new Dictionary<string, PythonVersion>{{"*",(PythonVersion)opts.PythonVersion}}: new Dictionary<string, PythonVersion>(),
                ExtractArchives = opts.ExtractArchives,
                ExtractDepth = opts.ExtractDepth,
                AdditionalScanArguments = opts.AdditionalScanArguments,
                GradleDevDependenciesScopes = opts.GradleDevDependenciesScopes,
                GradlePluginDependenciesScopes = opts.GradlePluginDependenciesScopes,
                GradleIncludedScopes = opts.GradleIncludeScopes,
                GradleExcludedScopes = opts.GradleExcludedScopes,
                GradleModulesToIgnore = opts.GradleModulesToIgnore,
                GradleModulesToInclude = opts.GradleModulesToInclude,
                ShouldUseNewTreeStructure = opts.ShouldUseNewTreeStructure,
                Proxies = opts.Proxies,
                EnableContainerScan = opts.EnableContainerScan,
                NugetCliPath = opts.NugetCliPath,
                IvyReportTarget = opts.IvyReportTarget,
                IvyReportFilesDir = opts.IvyReportFilesDir
            };
        }

        /// <summary>
        /// Logs one warning per entry, attaching its code and affected files as structured data.
        /// </summary>
        private static void PrintRiskReportWarnings(
            IReadOnlyCollection<RiskReportWarningDto> riskReportWarnings)
        {
            // Null or empty collections produce no output.
            if (riskReportWarnings.IsNullOrEmpty())
            {
                return;
            }

            foreach (var reportWarning in riskReportWarnings)
            {
                // The anonymous object travels as the log event's extra data, while the message
                // text carries only the warning code.
                var misconfigurationInfo = new
                {
                    misconfigurationCode = reportWarning.WarningCode,
                    affectedFiles = reportWarning.AffectedFiles
                };
                _logger.Warning("Scan warning: " + reportWarning.WarningCode, null, misconfigurationInfo);
            }
        }

        /// <summary>
        /// Takes IMultiSourceConfiguration so the same printer serves both offline and cloud
        /// results. The summary block needs RiskReportSummary; the closing notes depend only on
        /// flags, paths and the report URL.
        /// </summary>
        private static void PrintScanSummary(ScaAppResult result, IMultiSourceConfiguration opts)
        {
            var riskReportSummary = result.RiskReportSummary;
            var policyEvaluation = result.PolicyEvaluation;

            Console.WriteLine();
            Console.WriteLine();

            // Without a risk summary, the summary block and the violated-policy list are skipped
            // entirely.
            if (riskReportSummary != null)
            {
                Console.WriteLine("####################### Scan Summary #######################");
                Console.WriteLine($"Dependencies Found :\t\t\t{riskReportSummary.TotalPackages} (from which {riskReportSummary.DirectPackages} are direct)");
                Console.WriteLine();
                Console.WriteLine($"High severity vulnerabilities:\t\t{riskReportSummary.HighVulnerabilityCount}");
                Console.WriteLine($"Medium severity vulnerabilities:\t{riskReportSummary.MediumVulnerabilityCount}");
                Console.WriteLine($"Low severity vulnerabilities:\t\t{riskReportSummary.LowVulnerabilityCount}");

                if (policyEvaluation.Any(p => p.IsViolated))
                {
                    Console.WriteLine();
                    Console.WriteLine("Violated policies found:");
                    Console.WriteLine();
                    foreach (var policy in policyEvaluation.Where(p => p.IsViolated))
                    {
                        // Lists only the violated rules of each violated policy, comma-separated,
                        // for example "PolicyA:\t\tRule1, Rule2".
                        Console.WriteLine(policy.Name + ":\t\t" + string.Join(", ", policy.Rules.Where(r => r.IsViolated).Select(r => r.Name)));
                    }
                }

                Console.WriteLine("############################################################");
            }

            if (opts.DisableEvidenceCloudAnalysis)
            {
                Console.WriteLine("Resolved packages were not analyzed in the cloud, omit the '-l/--disable-cloud-analysis' flag to perform the analysis.");
            }

            // As with the resolver result file, blank or whitespace paths are treated as not set.
            if (string.IsNullOrWhiteSpace(opts.SaveEvidencePath) == false)
            {
                Console.WriteLine("Resolved packages information was saved in the " + opts.SaveEvidencePath + " file.");
            }

            if (string.IsNullOrWhiteSpace(result.RiskReportUrl) == false)
            {
                Console.WriteLine("Full report available at: " + result.RiskReportUrl);
            }
        }

        /// <summary>
        /// A non-empty SSO provider name takes priority and uses only the provider and account.
        /// Otherwise, username, password and account are used, with the password passed through the
        /// environment variable resolver first.
        /// </summary>
        private static AccessControlCredentials CreateAccessControlCredentials(IMultiSourceConfiguration opts,
            IEnvironmentVariableResolver environmentVariableResolver)
        {
            if (opts.SsoProviderName.IsNullOrEmpty() == false)
            {
                return new AccessControlCredentials(opts.SsoProviderName, opts.Account);
            }

            return new AccessControlCredentials(opts.Username, environmentVariableResolver.ResolveEnvironmentVariable(opts.Password), opts.Account);
        }

        /// <summary>
        /// Offline mode registers only OfflineScanExecutor, with no cloud client. All other modes
        /// register the client module, the client, CloudScanExecutor and microservice
        /// communication. SAST services, the environment resolver, the proxy service, the resolver
        /// module, the logger and a cancellation token are registered in every mode.
        /// </summary>
        private static ILifetimeScope CreateContainer(IScaAppClientConfiguration scaAppClientConfiguration, ExecutionMode mode)
        {
            var builder = new ContainerBuilder();

            if (mode == ExecutionMode.Offline)
            {
                builder.RegisterType<OfflineScanExecutor>();
            }
            else
            {
                builder.RegisterModule(new ScaAppClientRegistrar(scaAppClientConfiguration));
                builder.RegisterType<ScaAppClient.ScaAppClient>().As<IScaAppClient>();
                builder.RegisterType<CloudScanExecutor>();
                builder.RegisterMicroserviceCommunication();
            }

            RegisterSastConfigurations(builder, scaAppClientConfiguration);

            builder.RegisterType<EnvironmentVariableResolver>().AsImplementedInterfaces();
            builder.RegisterType<SastService>().AsImplementedInterfaces();

            // The lambda reads _logger when the service is resolved, so InitLogger must already
            // have run.
            builder.Register(_ => new ClientProxyService(scaAppClientConfiguration, _logger))
                .As<IClientProxyService>();

            builder.RegisterModule<ScaResolverRegistrar>();
            builder.Register(_ => _logger).AsImplementedInterfaces();
            // Every consumer that asks for a CancellationToken receives CancellationToken.None, so
            // cancellation is never signalled through the container.
            builder.Register(_ => CancellationToken.None).AsSelf();
            
            return builder.Build();
        }

        private static void RegisterSastConfigurations(ContainerBuilder builder, 
            IScaAppClientConfiguration scaAppClientConfiguration)
        {
            // SAST services wire their shared SastCorrelationInfra dependencies. The client
            // configuration and the server provider are singletons, so one instance serves every
            // resolution.
            builder.Register(_ => LogManager.GetLogger(typeof(SastServerProvider))).AsImplementedInterfaces();
            builder.RegisterModule(new SastProviderRegistrar());

            builder.Register(_ => new SastClientConfiguration
                {
                    OldResultsThresholdMinutes = scaAppClientConfiguration.OldResultsThresholdMinutes,
                    EngineResultsSendTimeOut = scaAppClientConfiguration.EngineResultsSendTimeOutMinutes,
                    EngineResultsReceiveTimeOut = scaAppClientConfiguration.EngineResultsReceiveTimeOutMinutes
                })
                .As<Peldera.SastCorrelationInfra.Interfaces.ISastClientConfiguration>().SingleInstance();

            // OldResultsThresholdMinutes is converted to a TimeSpan, so a value of 30 becomes a
            // 30-minute window passed to the server provider.
            builder.Register(ctx => new SastServerProvider(ctx.Resolve<Peldera.SastCorrelationInfra.Interfaces.IClientsProvider>(), LogManager.GetLogger(typeof(SastServerProvider)),
                    TimeSpan.FromMinutes(scaAppClientConfiguration.OldResultsThresholdMinutes)))
                .As<Peldera.SastCorrelationInfra.Interfaces.ISastServerProvider>()
                .SingleInstance();
        }

        /// <summary>
        /// A relative LogsDirectory is rooted at the executable's folder and gets a subfolder named
        /// after the sanitised project name. An absolute LogsDirectory is used as given, with no
        /// project subfolder.
        /// </summary>
        private static void InitLogger(ScaResolverConfiguration opts)
        {
            string logsDirectory;
            if (Path.IsPathFullyQualified(opts.LogsDirectory) == false)
            {
                var projectLogDirName = Sanitizers.SanitizeFileName(opts.ProjectName);
                // Remove redundant "." and "/" if the given directory also starts with one of them iteratively
                var relativeLogDirPath = opts.LogsDirectory.TrimStart('.', Path.DirectorySeparatorChar);
                // If the main module or its file name is unavailable, the base is empty and the
                // path stays relative to the working directory.
                logsDirectory = Path.Combine(
                    Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, 
                    relativeLogDirPath, projectLogDirName);
            }
            else
            {
                logsDirectory = opts.LogsDirectory;
            }

            Console.WriteLine($"Writing logs to {logsDirectory}");
            
            LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration
            {
                Pretty = true,
                LogFileLocation = logsDirectory,
                EnableStdout = !opts.Quiet,
                LogEventLevel = opts.LogLevel.ToString()
            }));
            
            _logger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Always logs the tool version. It logs the command line, working directory and location
        /// only when the log level is Info or more verbose.
        /// </summary>
        private static void LogToolInfo(IEnumerable<string> args, IMultiSourceConfiguration options)
        {
            _logger.Info("Tool version: " + CliConfigurationProvider.GetScaResolverVersion());

            // Returns for any level above Info, so the argument dump below never appears at less
            // verbose levels.
            if (options.LogLevel > LogLevel.Info)
            {
                return;
            }

            // Reads the option names declared on the two password properties, so masking follows
            // whatever short and long names those attributes define.
            var passwordOptionAttributes = new[]
            {
                CustomAttributeExtensions.GetCustomAttribute<OptionAttribute>(
                    typeof(IScaConfigurationFlags).GetProperty(
                        name: nameof(IScaConfigurationFlags.Password))),
                CustomAttributeExtensions.GetCustomAttribute<OptionAttribute>(
                    typeof(ISastConfigurationFlags).GetProperty(
                        name: nameof(ISastConfigurationFlags.SastPassword)))
            };

            // Folds the arguments into one string while carrying a flag saying whether the
            // previous argument named a password option. When the flag is set, the current
            // argument is replaced by asterisks and the flag resets. For args [X, secret, Y],
            // where X is a password option, the result is "[X ************* Y ]".
            var (stringBuilder, _) = args.Aggregate(
                seed: (new StringBuilder("["), false),
                (aggr, arg) =>
                {
                    var (stringWhereWeAppendToBuilder, wasLastOptionAPassword) = aggr;
                    return wasLastOptionAPassword
                        ? (stringWhereWeAppendToBuilder.Append("*************" + " "), false)
                        : (stringWhereWeAppendToBuilder.Append(arg).Append(' '),
                            passwordOptionAttributes.Any(x =>
                                x.ShortName.EqualsIgnoreCase(arg.Trim().TrimStart('-')) ||
                                x.LongName.EqualsIgnoreCase(arg.Trim().TrimStart('-'))));
                });

            var cmdArguments = stringBuilder.Append(']').ToString();
            // Falls back to the executing assembly when no entry assembly is available.
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var location = Path.Combine(AppContext.BaseDirectory, assembly.ManifestModule.ScopeName);

            _logger.Debug($"Command-line arguments: {cmdArguments}, working directory: {Directory.GetCurrentDirectory()}, location: {location}");
        }

        /// <summary>
        /// Null until InitLogger assigns it; code that can run earlier uses null-conditional calls.
        /// </summary>
        private static IExtendedLogger _logger;
    }
}
