using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain
{
    public enum DependencyResolverStatus
    {
        Completed,
        Failed,
        RubyEnvironmentNotAccessible
    }

    public enum ResolvingModuleType
    {
        RubyGems
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public enum DependencyType
    {
        RubyGems
    }

    /// <summary>
    /// What one package manager needs to resolve one manifest, and the name of its resolver.
    /// </summary>
    public abstract class ResolveOptions
    {
        protected ResolveOptions(DependencyType dependencyType, string dependencyResolver)
        {
            DependencyType = dependencyType;
            DependencyResolver = dependencyResolver;
        }

        public DependencyType DependencyType { get; }
        public string DependencyResolver { get; }
    }

    /// <summary>
    /// The outcome of resolving one manifest. With the new tree every node is listed and refers
    /// to its children by id; with the old tree only the roots are listed, their children nested.
    /// </summary>
    public sealed class DependencyResolutionResult
    {
        public DependencyResolverStatus Status { get; set; }
        public string Message { get; set; }
        public ResolvingModuleType ResolvingModuleType { get; set; }
        public string PackageManagerFile { get; set; }
        public List<ResolvedDependencyV2> Dependencies { get; set; } = new();
    }
}

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    /// <summary>
    /// The scope in which a scan's metadata is collected; it is handed to every resolver.
    /// </summary>
    public interface IScanMetadataCollectionScope
    {
    }
}
