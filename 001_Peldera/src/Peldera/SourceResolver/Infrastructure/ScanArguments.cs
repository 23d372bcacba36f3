/*
 * Defines a scan's arguments and a holder for the current ones, plus ScanFilePattern, which
 * compiles comma-separated glob patterns into anchored, case-insensitive regular expressions.
 * ScanArgumentsProvider starts with an all-default ScanArguments until SetScanArguments replaces
 * it. Readers get only the narrower IScanArguments view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration
{
    public enum PythonVersion
    {
        Python2,
        Python3
    }

    public interface IScanArguments
    {
        Guid ScanId { get; }
        ScanFilePattern ExcludePatterns { get; }
        bool OverrideDefaultExcludePattern { get; }
        bool IgnoreDevDependencies { get; }
        bool ShouldUseNewTreeStructure { get; }
    }

    /// <summary>
    /// The arguments of one scan; they are saved with an offline result and read back on upload.
    /// </summary>
    public sealed class ScanArguments : IScanArguments
    {
        /// <summary>
        /// Through IScanArguments only five members are visible; the Gradle, Ivy, Python and
        /// archive settings need this concrete type.
        /// </summary>
        public Guid ScanId { get; set; }
        public bool ShouldResolveDependenciesLocally { get; set; }
        public ScanFilePattern ExcludePatterns { get; set; }
        public bool OverrideDefaultExcludePattern { get; set; }
        public bool ShouldResolvePartialResults { get; set; }
        public bool IgnoreDevDependencies { get; set; }
        public Dictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; }
        public bool ExtractArchives { get; set; }
        public int ExtractDepth { get; set; }
        public string AdditionalScanArguments { get; set; }
        public string GradleDevDependenciesScopes { get; set; }
        public string GradlePluginDependenciesScopes { get; set; }
        public string GradleIncludedScopes { get; set; }
        public string GradleExcludedScopes { get; set; }
        public string GradleModulesToIgnore { get; set; }
        public string GradleModulesToInclude { get; set; }
        public bool ShouldUseNewTreeStructure { get; set; }
        public string Proxies { get; set; }
        public bool EnableContainerScan { get; set; }
        public string NugetCliPath { get; set; }
        public string IvyReportTarget { get; set; }
        public string IvyReportFilesDir { get; set; }
    }

    public interface IScanArgumentsProvider
    {
        IScanArguments GetScanArguments();
    }

    /// <summary>
    /// Holds the arguments of the running scan; the source resolver sets them before any resolver
    /// is created.
    /// </summary>
    public sealed class ScanArgumentsProvider : IScanArgumentsProvider
    {
        /// <summary>
        /// The default has ExcludePatterns null, every flag false and an empty ScanId.
        /// </summary>
        private IScanArguments _scanArguments = new ScanArguments();

        public IScanArguments GetScanArguments() => _scanArguments;

        /// <summary>
        /// A plain field write; every later GetScanArguments returns the new arguments.
        /// </summary>
        public void SetScanArguments(IScanArguments scanArguments) => _scanArguments = scanArguments;
    }
}

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration
{
    /// <summary>
    /// Comma-separated file patterns. A pattern without '/' matches the file name, one with '/'
    /// the relative path; '*' stays within one folder, '**' crosses folders.
    /// </summary>
    public sealed class ScanFilePattern
    {
        /// <summary>
        /// One regex per pattern, paired with whether it tests the whole relative path or only the
        /// file name.
        /// </summary>
        private readonly (Regex Regex, bool ByPath)[] _regexes;

        public ScanFilePattern(string pattern)
        {
            Pattern = pattern ?? string.Empty;
            // Entries are trimmed and empty ones dropped, so "a, ,b" yields two patterns. A null
            // or empty pattern yields none, and IsMatch is then always false.
            _regexes = Pattern.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => p.Replace('\\', '/'))
                .Select(p => (new Regex("^" + Regex.Escape(p)
                    .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$",
                    RegexOptions.IgnoreCase), p.Contains('/')))
                .ToArray();
        }

        public string Pattern { get; }

        public bool IsMatch(string relativeFilePath)
        {
            var path = relativeFilePath.Replace('\\', '/');
            var fileName = Path.GetFileName(path);
            return _regexes.Any(r => r.Regex.IsMatch(r.ByPath ? path : fileName));
        }
    }
}
