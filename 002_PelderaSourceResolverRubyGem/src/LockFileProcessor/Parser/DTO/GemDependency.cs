using System.Collections.Generic;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser.DTO;

/// <summary>
/// A gem of the lock file: a spec with its locked version and the gems it depends on, or a
/// dependency, whose version is null.
/// </summary>
public sealed class GemDependency
{
    public string Name { get; set; }
    public GemVersion Version { get; set; }
    public List<GemDependency> Dependencies { get; } = new();
}

public sealed class GemVersion
{
    public GemVersion(string version)
    {
        Version = version;
    }

    public string Version { get; }
}
