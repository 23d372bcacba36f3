/*
 * Parses Gemfile.lock text in one pass, classifying each line by its count of leading spaces. A
 * column-0 line opens a section. Within GEM, GIT, PATH or PLUGIN SOURCE, indent-2 key: value lines
 * become options, indent-4 lines become specs and indent-6 lines become dependencies of the last
 * spec read. Indent-2 lines under DEPENDENCIES fill Dependencies, and lines of any other section
 * are skipped. When a source section closes, its options go to the factory registered for that
 * section name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser.DTO;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

/// <summary>
/// Reads a Gemfile.lock: source sections at column 0 with their options at 2 spaces, specs at 4
/// and the specs' dependencies at 6; DEPENDENCIES lists the Gemfile's own gems at 2 spaces.
/// </summary>
public sealed class RubyGemsLockFileParser : IRubyGemsLockFileParser
{
    /// <summary>
    /// Maps each source section header to the factory that builds its source from the collected
    /// options; a header missing here marks its section as skipped.
    /// </summary>
    private static readonly Dictionary<string, Func<IDictionary<string, IList<string>>, IBundlerSource>> SourceTypes = new()
    {
        ["GEM"] = BundlerSourceGem.FromLock,
        ["GIT"] = BundlerSourceGit.FromLock,
        ["PATH"] = BundlerSourcePath.FromLock,
        ["PLUGIN SOURCE"] = BundlerPlugin.FromLock
    };

    private readonly List<GemDependency> _specs = new();
    private readonly List<IBundlerSource> _sources = new();

    public IReadOnlyList<GemDependency> Specs => _specs;
    public IDictionary<string, GemDependency> Dependencies { get; } = new Dictionary<string, GemDependency>();

    public void ProcessFile(string content, string path)
    {
        // Clearing first lets one parser read several files without mixing their entries.
        _specs.Clear();
        _sources.Clear();
        Dependencies.Clear();

        string section = null;
        Dictionary<string, IList<string>> options = null;
        GemDependency spec = null;
        // Carriage returns are removed so files with CRLF line endings split into the same lines.
        foreach (var line in content.Replace("\r", string.Empty).Split('\n'))
        {
            if (line.Trim().Length == 0)
                continue;
            // Only spaces count, so a line starting with a tab has indent 0 and opens a new
            // section.
            var indent = line.Length - line.TrimStart(' ').Length;
            var text = line.Trim();

            if (indent == 0)
            {
                EndSource(section, options);
                section = text;
                options = new Dictionary<string, IList<string>>();
                continue;
            }

            if (section == "DEPENDENCIES" && indent == 2)
            {
                // Example: "  rails!" is stored under "rails"; a later line with the same name
                // replaces the earlier one.
                var dependency = ParseGem(text.Replace("!", string.Empty), false);
                Dependencies[dependency.Name] = dependency;
            }
            else if (!SourceTypes.ContainsKey(section ?? string.Empty))
            {
                continue;
            }
            else if (indent == 2 && text.Contains(':') && text != "specs:")
            {
                // Example: "  branch: main" adds "main" to the list under key "branch"; a repeated
                // key appends another value.
                var key = text[..text.IndexOf(':')];
                if (!options.ContainsKey(key))
                    options[key] = new List<string>();
                options[key].Add(text[(text.IndexOf(':') + 1)..].Trim());
            }
            else if (indent == 4)
            {
                // The spec is remembered so that the indent-6 lines that follow attach to it.
                spec = ParseGem(text, true);
                _specs.Add(spec);
            }
            else if (indent == 6 && spec != null)
            {
                spec.Dependencies.Add(ParseGem(text, false));
            }
        }
        // Closes the last section, which no following column-0 line would close.
        EndSource(section, options);
    }

    private void EndSource(string section, IDictionary<string, IList<string>> options)
    {
        if (section != null && SourceTypes.TryGetValue(section, out var fromLock))
            _sources.Add(fromLock(options));
    }

    /// <summary>
    /// "name (version)" for a spec, whose platform suffix ("1.15.0-x86_64-linux") is dropped;
    /// "name (requirement)" or a bare name for a dependency, which keeps no version.
    /// </summary>
    private static GemDependency ParseGem(string text, bool isSpec)
    {
        // Example: the spec "nokogiri (1.15.0-x86_64-linux)" gets name nokogiri and version
        // 1.15.0, while the dependency "racc (~> 1.4)" keeps only the name racc.
        var open = text.IndexOf(" (", StringComparison.Ordinal);
        var gem = new GemDependency { Name = open < 0 ? text : text[..open] };
        if (isSpec && open >= 0)
        {
            var version = text[(open + 2)..].TrimEnd(')');
            gem.Version = new GemVersion(version.Split('-').First());
        }
        return gem;
    }
}
