/*
 * Builds the per-file resolution configuration for RubyGems scans. When the feature flag is off,
 * an empty configuration is returned. Otherwise each path named Gemfile gets options holding its
 * full path, plus the Gemfile.lock beside it when that file exists. A failure on one manifest is
 * logged and the rest still proceed. The work runs synchronously and is returned as a finished
 * task.
 */
using System;
using System.IO;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.LoggingConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.RubyGem;

public sealed class RubyGemsResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly ICustomFeatureFlagsEvaluator _featureFlagsEvaluator;

    public RubyGemsResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger,
        ICustomFeatureFlagsEvaluator featureFlagsEvaluator)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _featureFlagsEvaluator = featureFlagsEvaluator;
    }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory, IScanArguments scanArguments)
    {
        var result = new DependencyResolutionConfiguration();

        if (!_featureFlagsEvaluator.IsRubyGemsEnabled())
            return result.ToTask();
        
        foreach (var manifestFilePath in GetManifests(relativeFilePaths))
        {
            try
            {
                var fullManifestPath = Path.Combine(baseDirectory, manifestFilePath);
                string lockFilePath = GetLockFilePath(fullManifestPath);
                // The paths are compared as ordinal strings, and a missing lock file (null) gives
                // false.
                var shouldNotResolve = fullManifestPath == lockFilePath;
                var resolveOptions = new RubyGemsResolveOptions(fullManifestPath, lockFilePath, shouldNotResolve);
                // Keyed by the relative path as given, while the options carry full paths.
                result.FileResolveConfigurations.Add(manifestFilePath, resolveOptions);
            }   
            catch (Exception e)
            {
                _logger.Error($"Fail to add {manifestFilePath} to resolution", e);
            }
        }
        return result.ToTask();
    }

    
    
    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // Compares only the file name part with Gemfile through EqualsIgnoreCase, so the
        // directories play no part.
        return relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("Gemfile"));
    }
    
    private string GetLockFilePath(string manifestFilePath)
    {
        // A manifest path with no directory part gives just Gemfile.lock, which is relative to the
        // current directory.
        string lockFilePath = Path.Combine(Path.GetDirectoryName(manifestFilePath) ?? string.Empty, "Gemfile.lock");
        return _fileSystem.FileExists(lockFilePath) ? lockFilePath : null;
    }
}
