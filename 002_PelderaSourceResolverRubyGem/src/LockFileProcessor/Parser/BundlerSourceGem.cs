/*
 * Describes a gem-server source from lock-file options. FromLock passes the options straight
 * through, while the plugin, git and path variants rename "remote" first.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

public sealed class BundlerSourceGem : IBundlerSource
{

    public BundlerSourceGem(IDictionary<string, IList<string>> options)
    {
        Name = options.GetKeyOrDefault("name");
        string versionValue = options.GetKeyOrDefault("version");

        // An empty version string is skipped as well as a missing one, so Version stays null in
        // both cases.
        if(!string.IsNullOrEmpty(versionValue))
            Version = new DTO.GemVersion(versionValue);
    }

    public string Name { get; set; }
    public DTO.GemVersion Version { get; set; }

    public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
    {
        return new BundlerSourceGem(options);
    }
}
