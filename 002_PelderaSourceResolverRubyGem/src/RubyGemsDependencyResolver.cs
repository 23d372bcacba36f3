/*
 * Resolves a Gemfile's dependencies into the shared resolution service and returns one result per
 * call. Both public entry points run the same Resolve inside a logging span, and Resolve ignores
 * options other than RubyGemsResolveOptions. When a Gemfile.lock sits beside the manifest it is
 * processed directly. Otherwise the gem and bundler commands must be available, and a lock file is
 * generated to a temp path, processed and deleted. Failures reset the service and record a status
 * and message, and every path ends with one result whose shape, old or new tree, is chosen by the
 * scan arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGem.LockFileProcessor;
using Peldera.SourceResolver.RubyGem.LockFileProcessor.CommandExecution;
using System.Linq;
using Peldera.Logging.Apm.Extensions;

namespace Peldera.SourceResolver.RubyGem;

public sealed class RubyGemsDependencyResolver : IDependencyResolver
{
    private readonly IRubyGemsLockFileProcessor _lockFileProcessor;
    private readonly IRubyGemsCommandExecutorService _commandExecutorService;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;
    private readonly IUserContext _userContext;
    /// <summary>
    /// Scope names passed to the lock-generation command along with the manifest path.
    /// </summary>
    private readonly string[] _developmentScopesList = { "assets", "asset", "test", "tests", "debug" };

    public RubyGemsDependencyResolver(
        IRubyGemsLockFileProcessor lockFileProcessor, 
        IRubyGemsCommandExecutorService commandExecutorService,
        IDependencyResolutionService dependencyResolutionService,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IUserContextProvider userContextProvider,
        IExtendedLogger logger)
    {
        _lockFileProcessor = lockFileProcessor;
        _commandExecutorService = commandExecutorService;
        _dependencyResolutionService = dependencyResolutionService;
        _fileSystem = fileSystem;
        _logger = logger;
        // Scan arguments and user context are read once from their providers at construction.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _userContext = userContextProvider.GetUserContext();
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
    {
        // Runs Resolve in a span labelled with the file. The result shape is decided by the scan
        // arguments, not by which entry point is called.
        return _logger.CaptureSpanAsync(
            "File: " + relativeFilePath,
            () => Resolve(resolveOptions, baseDirectory, relativeFilePath),
            nameof(RubyGemsDependencyResolver) + ": old tree");
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(
        IScanMetadataCollectionScope scope, ResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath)
    {
        // Does the same work as ResolveDependencies under a different span label.
        return _logger.CaptureSpanAsync(
            "File: " + relativeFilePath,
            () => Resolve(resolveOptions, baseDirectory, relativeFilePath),
            nameof(RubyGemsDependencyResolver) + " new tree");
    }
    
    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, 
        string baseDirectory, string relativeFilePath)
    {
        // Options for other package managers give an empty result and leave the service untouched.
        if (resolveOptions is not RubyGemsResolveOptions)
            return Enumerable.Empty<DependencyResolutionResult>();

        // The service is shared across calls, so it is reset and tagged with status, module type
        // and file before any work. The status starts as completed, and failures overwrite it.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Completed);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.RubyGems);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);

        var fullManifestPath = Path.Combine(baseDirectory, relativeFilePath);
        var fullManifestDirPath = Path.GetDirectoryName(fullManifestPath);

        // The lock file is looked for beside the manifest under the fixed name Gemfile.lock.
        var lockFilePath = Path.Combine(fullManifestDirPath, "Gemfile.lock");
        if (!_fileSystem.FileExists(lockFilePath))
        {
            return await ResolveWithoutLockFile(relativeFilePath, fullManifestPath);
        }
        try
        {
            // Passing false marks every gem as neither development nor test.
            _lockFileProcessor.ProcessLockFile(_dependencyResolutionService, lockFilePath, false);
            return new[] { EndDependencyResolution() };
        }
        catch (Exception ex)
        {
            // Errors from reading, parsing or converting end here, and FailResolution drops any
            // gems already added.
            var messageToLog = $"Failed to process file '{lockFilePath}'";
            _logger.Error(messageToLog, ex);
            return FailResolution(DependencyResolverStatus.Failed, messageToLog, relativeFilePath);
        }
        
    }

    /// <summary>
    /// Each check returns early with its own status and message, in the order gem, bundler, then
    /// manifest existence, before any lock file is generated.
    /// </summary>
    private async Task<IEnumerable<DependencyResolutionResult>> 
        ResolveWithoutLockFile(string relativeFilePath, string fullManifestPath)
    {
        try
        {
            if (!await _commandExecutorService.IsGemAvailable())
            {
                return FailResolution(DependencyResolverStatus.RubyEnvironmentNotAccessible, 
                    "RubyGems not available.", relativeFilePath);
            }
            if (!await _commandExecutorService.IsBundlerAvailable())
            {
                return FailResolution(DependencyResolverStatus.RubyEnvironmentNotAccessible, 
                    "Gem Bundler not available.", relativeFilePath);
            }
            if (!_fileSystem.FileExists(fullManifestPath))
            {
                _logger.Warning($"Failed to process file '{relativeFilePath}'");
                return FailResolution(DependencyResolverStatus.Failed, 
                    "Could not access manifest file", relativeFilePath);
            }
            // The generated lock file goes to a temp path rather than beside the manifest, and it
            // is deleted after processing.
            var manifestLockFilePath = _userContext.GetTempFilePath();
            var commandResult = await _commandExecutorService.RunLockCreationCommand(fullManifestPath,
                manifestLockFilePath, _developmentScopesList);
            // A failed command is only logged with its output. The temp path is still processed,
            // and any exception from that reaches the outer catch.
            if (!commandResult.Success)
            {
                _logger.Warning($"failed generating the lock file for the manifest {relativeFilePath}", null, commandResult.Output);
            }
            try
            {
                _lockFileProcessor.ProcessLockFile(_dependencyResolutionService, manifestLockFilePath, false);
            }
            finally
            {
                // Cleanup runs whether or not processing throws, so no temp file is left behind.
                if (_fileSystem.FileExists(manifestLockFilePath))
                {
                    _fileSystem.DeleteFile(manifestLockFilePath);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the checks, the command or processing all end in a Failed status
            // tied to the manifest's relative path.
            var messageToLog = $"Failed to process file '{relativeFilePath}'";
            _logger.Error(messageToLog, ex);
            return FailResolution(DependencyResolverStatus.Failed, messageToLog, relativeFilePath);
        }
        
        return new[] { EndDependencyResolution() };
    }

    /// <summary>
    /// Resets the shared service so gems added before the failure are dropped, then records the
    /// status, message, module type and file and ends resolution.
    /// </summary>
    private IEnumerable<DependencyResolutionResult> FailResolution(DependencyResolverStatus status, string message, string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetMessage(message);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.RubyGems);
        _dependencyResolutionService.SetDependencyResolverStatus(status);
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        return new[] { EndDependencyResolution() };
    }

    /// <summary>
    /// Picks the result shape from the scan arguments' ShouldUseNewTreeStructure flag.
    /// </summary>
    private DependencyResolutionResult EndDependencyResolution()
    {
        return _scanArguments.ShouldUseNewTreeStructure
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree();
    }
}
