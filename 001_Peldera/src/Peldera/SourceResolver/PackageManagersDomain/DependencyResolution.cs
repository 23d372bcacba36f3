/*
 * Contracts for resolving package manifests. An analyzer builds ResolveOptions for each manifest
 * path from the relative file list and the scan arguments. A resolver turns one manifest and its
 * options into results, in the old nested tree shape or the new flat shape.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    /// <summary>
    /// Resolve options keyed by the relative path of their manifest.
    /// </summary>
    public sealed class DependencyResolutionConfiguration
    {
        /// <summary>
        /// Uses the default case-sensitive comparer, so each path appears once and assigning an
        /// existing key replaces its options.
        /// </summary>
        public Dictionary<string, ResolveOptions> FileResolveConfigurations { get; } = new();
    }

    public interface IResolveOptionsAnalyzer
    {
        Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
            string baseDirectory, IScanArguments scanArguments);
    }

    public interface IDependencyResolver
    {
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
            string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope);

        /// <summary>
        /// Takes the same inputs as ResolveDependencies in a different order and is the entry point
        /// for the new tree shape.
        /// </summary>
        Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath);
    }
}
