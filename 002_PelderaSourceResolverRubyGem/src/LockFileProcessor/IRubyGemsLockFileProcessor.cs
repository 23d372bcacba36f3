/*
 * Declares the step that feeds one lock file's gems into a dependency resolution service, with a
 * development flag.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor;

public interface IRubyGemsLockFileProcessor
{
    void ProcessLockFile(IDependencyResolutionService resolutionService, string lockFilePath, bool isDevelopment);
}
