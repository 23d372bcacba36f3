/*
 * Describes a Bundler plugin source from lock-file options, keeping the first "name" value and
 * wrapping the first "version" value in a GemVersion when one is present.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

public sealed class BundlerPlugin : IBundlerSource
{
    public BundlerPlugin(IDictionary<string, IList<string>> options)
    {
        Name = options.GetKeyOrDefault("name");
        string versionValue = options.GetKeyOrDefault("version");
        
        if(versionValue != null)
            Version = new DTO.GemVersion(versionValue);
    }
    
    public string Name { get; set; }
    public DTO.GemVersion Version { get; set; }

    public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
    {
        // Works on a copy without "remote" and stores that key's value list under "uri", so the
        // caller's dictionary is not changed.
        var pluginOptions = options.RemoveKey("remote", out IList<string> uri);

        pluginOptions["uri"] = uri;

        return new BundlerPlugin(pluginOptions);
    }
}
