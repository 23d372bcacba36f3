/*
 * Reads a lock file and passes it through a parser to the converter. The file is read by blocking
 * on the async read. ProcessFile fills the shared parser before FillDependencies reads its Specs
 * and Dependencies, so the two calls must stay in this order.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor;

public sealed class RubyGemsLockFileProcessor : IRubyGemsLockFileProcessor
{
    private readonly IFileSystem _fileSystem;
    private readonly IRubyGemsLockFileParser _parser;
    private readonly IRubyGemsLockFileConverter _converter;
    private readonly IExtendedLogger _logger;

    public RubyGemsLockFileProcessor(
        IFileSystem fileSystem,
        IRubyGemsLockFileParser parser,
        IRubyGemsLockFileConverter converter,
        IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _parser = parser;
        _converter = converter;
        _logger = logger;
    }

    public void ProcessLockFile(
        IDependencyResolutionService resolutionService,
        string lockFilePath, bool isDevelopment)
    {
        // Blocking on .Result rethrows a read failure wrapped in an AggregateException.
        var gemLockContent = _fileSystem.ReadFileAsync(lockFilePath).Result;
        _logger.Debug($"Processing lock file '{lockFilePath}'");
        _parser.ProcessFile(gemLockContent, lockFilePath);
        _converter.FillDependencies(_parser, resolutionService, isDevelopment);
    }
}
