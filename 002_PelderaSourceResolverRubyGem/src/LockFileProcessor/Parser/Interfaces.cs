using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser.DTO;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

/// <summary>
/// A source section of the lock file (GEM, GIT, PATH or PLUGIN SOURCE).
/// </summary>
public interface IBundlerSource
{
    string Name { get; set; }
    GemVersion Version { get; set; }
}

public interface IRubyGemsLockFileParser
{
    /// <summary>
    /// The specs of every source section, in file order.
    /// </summary>
    IReadOnlyList<GemDependency> Specs { get; }

    /// <summary>
    /// The DEPENDENCIES section, keyed by gem name.
    /// </summary>
    IDictionary<string, GemDependency> Dependencies { get; }

    void ProcessFile(string content, string path);
}

public interface IRubyGemsLockFileConverter
{
    void FillDependencies(IRubyGemsLockFileParser parser,
        IDependencyResolutionService resolutionService, bool isDevelopment);
}
