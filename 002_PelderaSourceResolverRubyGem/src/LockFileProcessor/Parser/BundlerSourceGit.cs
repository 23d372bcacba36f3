/*
 * Describes a git source from lock-file options. FromLock renames "remote" to "uri", and the
 * constructor derives the name from the uri when no "name" is given.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

public sealed class BundlerSourceGit : IBundlerSource
{
    public string Uri;

    public BundlerSourceGit(IDictionary<string, IList<string>> options)
    {
        Uri = options.GetKeyOrDefault("uri");
        
        Name = options.GetKeyOrDefault("name") ?? GetNameFromUri(Uri);
        
        var versionValue = options.GetKeyOrDefault("version");
        // The value is trimmed and its hyphens become ".pre.", so " 1.2-beta " becomes
        // 1.2.pre.beta.
        Version = versionValue != null 
            ? new DTO.GemVersion(versionValue.Trim().Replace("-", ".pre.")) 
            : null;
    }

    /// <summary>
    /// For .../org/rails.git, the last segment rails.git is cut at its first dot, giving rails. A
    /// null uri throws here.
    /// </summary>
    private static string GetNameFromUri(string uri)
    {
        var split = uri.Split('/');
        return split[^1].Split('.')[0];
    }

    public static IBundlerSource FromLock(IDictionary<string, IList<string>> options)
    {
        var gitOptions = options.RemoveKey("remote", out IList<string> uri);

        gitOptions["uri"] = uri;

        return new BundlerSourceGit(gitOptions);
    }

    public string Name { get; set; }
    public DTO.GemVersion Version { get; set; }
}
