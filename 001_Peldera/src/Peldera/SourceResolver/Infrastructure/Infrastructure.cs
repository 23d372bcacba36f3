/*
 * Small services the source resolver works through. IResolutionConfiguration describes a package
 * manager's files and resolver. FileSystem forwards to System.IO.File. UserContextProvider serves
 * as its own user context and hands out temp paths. The feature flag evaluator reports RubyGems as
 * enabled.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Infrastructure
{
    /// <summary>
    /// Which files a package manager scans, and the name its resolver is registered under.
    /// </summary>
    public interface IResolutionConfiguration
    {
        ScanFilePattern SupportedFilePatterns { get; }
        DependencyType DependencyType { get; }
        string DependencyResolver { get; }
    }
}

namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    public interface IFileSystem
    {
        bool FileExists(string path);
        Task<string> ReadFileAsync(string path);
        void DeleteFile(string path);
    }

    public sealed class FileSystem : IFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);

        public Task<string> ReadFileAsync(string path) => File.ReadAllTextAsync(path);

        /// <summary>
        /// File.Delete does not throw when the file is missing, but it does when the folder is
        /// missing.
        /// </summary>
        public void DeleteFile(string path) => File.Delete(path);
    }
}

namespace Peldera.SourceResolver.Infrastructure.UserContextConfiguration
{
    public interface IUserContext
    {
        /// <summary>
        /// A new path in the temp folder; no file is created there.
        /// </summary>
        string GetTempFilePath();
    }

    public interface IUserContextProvider
    {
        IUserContext GetUserContext();
    }

    public sealed class UserContextProvider : IUserContextProvider, IUserContext
    {
        /// <summary>
        /// Returns itself, so every caller shares this instance as its context.
        /// </summary>
        public IUserContext GetUserContext() => this;

        /// <summary>
        /// The Guid's "N" form is 32 hex digits with no dashes and no extension, so each call gives
        /// a different path.
        /// </summary>
        public string GetTempFilePath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    }
}

namespace Peldera.SourceResolver.Infrastructure.FeatureFlags
{
    public interface ICustomFeatureFlagsEvaluator
    {
        bool IsRubyGemsEnabled();
    }

    public sealed class CustomFeatureFlagsEvaluator : ICustomFeatureFlagsEvaluator
    {
        /// <summary>
        /// A constant, so RubyGems resolution is never switched off through this evaluator.
        /// </summary>
        public bool IsRubyGemsEnabled() => true;
    }
}
