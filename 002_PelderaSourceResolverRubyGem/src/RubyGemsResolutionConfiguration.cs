/*
 * Declares which files a RubyGems scan picks up and which resolver handles them.
 * DependencyResolver holds the name under which the registrar module registers
 * RubyGemsDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

namespace Peldera.SourceResolver.RubyGem;

public class RubyGemsResolutionConfiguration : IResolutionConfiguration
{
    /// <summary>
    /// A new pattern is built on each read, with both file names in one comma-separated string.
    /// </summary>
    public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("Gemfile,Gemfile.lock");

    public DependencyType DependencyType { get; } = DependencyType.RubyGems;

    public string DependencyResolver { get; } = nameof(RubyGemsDependencyResolver);
}
