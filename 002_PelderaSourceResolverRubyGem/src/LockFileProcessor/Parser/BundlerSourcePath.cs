/*
 * Describes a local path source from lock-file options. FromLock copies the options with the
 * "remote" values moved under "path", and the constructor reads the first "name" and "version"
 * values.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

public sealed class BundlerSourcePath : IBundlerSource
{
    public BundlerSourcePath(IDictionary<string, IList<string>> options)
    {
        Name = options.GetKeyOrDefault("name");
        
        string versionValue = options.GetKeyOrDefault("version");

        // Only a missing version is skipped; an empty string still goes to GemVersion.
        if (versionValue != null)
        {
            Version = new DTO.GemVersion(versionValue);
        }
    }

    public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
    {
        var sourceOptions = options.RemoveKey("remote", out IList<string> path);

        sourceOptions["path"] = path;
                
        return new BundlerSourcePath(sourceOptions);
    }
    
    public string Name { get; set; }

    public DTO.GemVersion Version { get; set; }
}
