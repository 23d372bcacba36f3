/*
 * Per-manifest options for the RubyGems resolver, tagged with the RubyGems type and the resolver's
 * registered name. The analyzer leaves LockFile null when no Gemfile.lock exists and sets the flag
 * when the manifest and lock paths match.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.RubyGem;

public sealed class RubyGemsResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    public string LockFile { get; }
    public bool ManifestFileShouldNotBeResolved { get; }

    public RubyGemsResolveOptions(string manifestFile, string lockFile = null, bool shouldNotBeResolved = false)
        : base(DependencyType.RubyGems, nameof(RubyGemsDependencyResolver))
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        ManifestFileShouldNotBeResolved = shouldNotBeResolved;
    }
}
