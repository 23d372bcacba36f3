/*
 * Scans one folder for dependency files. It lists every file under the scan path as a relative
 * path and drops those matching the user's or the default exclude patterns. For each registered
 * resolution configuration, it hands the files matching that configuration's patterns to every
 * analyzer. The analyzers return resolve options per file; those whose dependency type equals the
 * configuration's go to the resolver that Autofac holds under the configuration's resolver name,
 * and every result is logged and collected. The scan arguments go into the container-wide
 * ScanArgumentsProvider before any analyzer or resolver runs, and one ScanMetadata object is
 * shared by all resolver calls of a scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.LoggingConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver
{
    public interface ISourceResolver
    {
        Task<SourceResolverResult> ScanProjectAsync(string scanPath, ScanArguments scanArguments);
    }

    /// <summary>
    /// The resolution results of a scan with its metadata; an offline scan saves it as JSON.
    /// </summary>
    public sealed class SourceResolverResult
    {
        public List<DependencyResolutionResult> DependencyResolutionResults { get; set; } = new();
        public ScanMetadata ScanMetadata { get; set; }
    }

    /// <summary>
    /// Lists the files of the scan path, lets the analyzers turn the matching ones into resolve
    /// options, and runs the resolver each configuration names.
    /// </summary>
    public sealed class SourceResolverService : ISourceResolver
    {
        /// <summary>
        /// Two glob patterns joined by a comma; they are added on top of the user's patterns unless
        /// OverrideDefaultExcludePattern is set.
        /// </summary>
        private const string DefaultExcludePattern = "**/.git/**,**/node_modules/**";

        private readonly IEnumerable<IResolutionConfiguration> _configurations;
        private readonly IEnumerable<IResolveOptionsAnalyzer> _analyzers;
        private readonly ScanArgumentsProvider _scanArgumentsProvider;
        private readonly IComponentContext _context;
        private readonly IExtendedLogger _logger;

        public SourceResolverService(IEnumerable<IResolutionConfiguration> configurations,
            IEnumerable<IResolveOptionsAnalyzer> analyzers, ScanArgumentsProvider scanArgumentsProvider,
            IComponentContext context, IExtendedLogger logger)
        {
            _configurations = configurations;
            _analyzers = analyzers;
            _scanArgumentsProvider = scanArgumentsProvider;
            _context = context;
            _logger = logger;
        }

        public async Task<SourceResolverResult> ScanProjectAsync(string scanPath, ScanArguments scanArguments)
        {
            // An empty ScanId is replaced on the caller's own ScanArguments object, so the caller,
            // the provider and the metadata all see the same new id.
            if (scanArguments.ScanId == Guid.Empty)
            {
                scanArguments.ScanId = Guid.NewGuid();
            }
            // The provider is registered as a single instance, so it must be set before the
            // analyzers and resolvers run, and it then holds the arguments of the latest scan for
            // everything in the container.
            _scanArgumentsProvider.SetScanArguments(scanArguments);
            var result = new SourceResolverResult { ScanMetadata = new ScanMetadata { ScanArguments = scanArguments } };

            // A null user pattern still becomes a ScanFilePattern, so the Any check below never
            // meets a null entry.
            var excludePatterns = new List<ScanFilePattern> { scanArguments.ExcludePatterns ?? new ScanFilePattern(null) };
            if (!scanArguments.OverrideDefaultExcludePattern)
            {
                excludePatterns.Add(new ScanFilePattern(DefaultExcludePattern));
            }
            // Exclusion is applied after enumeration, so excluded folders are still walked; the
            // list is built once and reused for every configuration.
            var files = FileListing.GetRelativeFilePaths(scanPath)
                .Where(f => !excludePatterns.Any(p => p.IsMatch(f)))
                .ToList();

            foreach (var configuration in _configurations)
            {
                // Each configuration filters the full list on its own, so one file can reach
                // several configurations.
                var supportedFiles = files.Where(configuration.SupportedFilePatterns.IsMatch).ToList();
                foreach (var analyzer in _analyzers)
                {
                    // Every analyzer runs for every configuration, even when no file matched, and
                    // its entries for other dependency types are dropped by the Where below.
                    var resolutionConfiguration = await analyzer.GenerateResolveOptions(supportedFiles, scanPath, scanArguments);
                    foreach (var (relativeFilePath, resolveOptions) in resolutionConfiguration.FileResolveConfigurations
                                 .Where(c => c.Value.DependencyType == configuration.DependencyType))
                    {
                        // Autofac's ResolveNamed throws when nothing is registered under that
                        // name, and nothing here catches it, so the exception leaves
                        // ScanProjectAsync.
                        var resolver = _context.ResolveNamed<IDependencyResolver>(configuration.DependencyResolver);
                        // ShouldUseNewTreeStructure picks between the two resolver methods, which
                        // take the same values in different orders.
                        var resolutionResults = scanArguments.ShouldUseNewTreeStructure
                            ? await resolver.ResolveDependenciesNewTree(result.ScanMetadata, resolveOptions, scanPath, relativeFilePath)
                            : await resolver.ResolveDependencies(scanPath, relativeFilePath, resolveOptions, result.ScanMetadata);
                        // Results are appended in configuration, analyzer and file order, because
                        // every await above finishes before the next call starts.
                        foreach (var resolutionResult in resolutionResults)
                        {
                            _logger.LogResolutionResult(resolutionResult);
                            result.DependencyResolutionResults.Add(resolutionResult);
                        }
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Registers the source-resolver framework; a package manager's plug-in module adds its
    /// configuration, analyzer and named resolver.
    /// </summary>
    public sealed class SourceResolverRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SourceResolverService>().As<ISourceResolver>();
            // AsSelf and the interface share one instance, so the service's concrete
            // ScanArgumentsProvider and any IScanArgumentsProvider consumer see the same
            // arguments.
            builder.RegisterType<ScanArgumentsProvider>().AsSelf().As<IScanArgumentsProvider>().SingleInstance();
            builder.RegisterType<FileSystem>().As<IFileSystem>();
            builder.RegisterType<UserContextProvider>().As<IUserContextProvider>();
            builder.RegisterType<CustomFeatureFlagsEvaluator>().As<ICustomFeatureFlagsEvaluator>();
            builder.RegisterType<DependencyResolutionService>().As<IDependencyResolutionService>();
        }
    }
}

namespace Peldera.SourceResolver.Infrastructure.Diagnostics
{
    /// <summary>
    /// What is known of the running scan; resolvers get it as their metadata scope.
    /// </summary>
    public sealed class ScanMetadata : PackageManagersDomain.Models.DependenciesScan.IScanMetadataCollectionScope
    {
        public ScanArguments ScanArguments { get; set; }
    }
}

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    /// <summary>
    /// Example: for a scan path of /scan, the file /scan/app/Gemfile comes back as app/Gemfile;
    /// subfolders at every depth are enumerated lazily.
    /// </summary>
    public static class FileListing
    {
        /// <summary>
        /// Every file under the folder, as a path relative to it.
        /// </summary>
        public static IEnumerable<string> GetRelativeFilePaths(string directory) =>
            Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(directory, f));
    }
}

namespace Peldera.SourceResolver.Infrastructure.LoggingConfiguration
{
    public static class ResolutionLogging
    {
        /// <summary>
        /// With a null or empty Message the interpolated text ends in a space, which TrimEnd
        /// removes; the module type and dependency count travel as a separate data object.
        /// </summary>
        public static void LogResolutionResult(this IExtendedLogger logger, DependencyResolutionResult result) =>
            logger.Info($"Resolved '{result.PackageManagerFile}': {result.Status} {result.Message}".TrimEnd(),
                new { result.ResolvingModuleType, Dependencies = result.Dependencies.Count });
    }
}
