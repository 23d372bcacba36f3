/*
 * Runs the gem and bundle executables as child processes with redirected output, turning exit code
 * 0 into success and a failed start into an unsuccessful result instead of an exception. The
 * availability checks run each tool with --version. The lock command runs bundle lock against a
 * given Gemfile, writing a chosen lock file and passing the excluded groups through the
 * environment. Every call goes through the private Run, which sets the redirection flags itself.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.CommandExecution;

public sealed class CommandResult
{
    public bool Success { get; init; }
    public string Output { get; init; }
}

public interface IRubyGemsCommandExecutorService
{
    Task<bool> IsGemAvailable();
    Task<bool> IsBundlerAvailable();
    Task<CommandResult> RunLockCreationCommand(string manifestPath, string lockFilePath, string[] developmentScopes);
}

/// <summary>
/// Runs the installed gem and bundle commands.
/// </summary>
public sealed class RubyGemsCommandExecutorService : IRubyGemsCommandExecutorService
{
    private readonly IExtendedLogger _logger;

    public RubyGemsCommandExecutorService(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public async Task<bool> IsGemAvailable() => (await Run("gem", "--version")).Success;

    public async Task<bool> IsBundlerAvailable() => (await Run("bundle", "--version")).Success;

    /// <summary>
    /// Locks the Gemfile into the given lock file path, leaving the project folder untouched; the
    /// development scopes are the groups bundler is told to leave out.
    /// </summary>
    public Task<CommandResult> RunLockCreationCommand(string manifestPath, string lockFilePath, string[] developmentScopes)
    {
        // The working directory is the Gemfile's folder, and BUNDLE_GEMFILE below points bundler
        // at the same file by full path.
        var startInfo = new ProcessStartInfo("bundle", $"lock --lockfile=\"{lockFilePath}\"")
        {
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(manifestPath))
        };
        startInfo.Environment["BUNDLE_GEMFILE"] = Path.GetFullPath(manifestPath);
        // Example: scopes development and test give development:test; an empty array gives an
        // empty string.
        startInfo.Environment["BUNDLE_WITHOUT"] = string.Join(':', developmentScopes);
        return Run(startInfo);
    }

    private Task<CommandResult> Run(string command, string arguments) => Run(new ProcessStartInfo(command, arguments));

    private async Task<CommandResult> Run(ProcessStartInfo startInfo)
    {
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        try
        {
            using var process = Process.Start(startInfo)!;
            // Both streams are read before waiting on exit, so a full pipe buffer cannot stall the
            // child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            _logger.Debug($"'{startInfo.FileName} {startInfo.Arguments}' exited with {process.ExitCode}");
            // Output is standard output followed by standard error, whatever the exit code.
            return new CommandResult { Success = process.ExitCode == 0, Output = await output + await error };
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Process.Start throws Win32Exception when the executable cannot be found, which is
            // how IsGemAvailable and IsBundlerAvailable come to return false.
            _logger.Debug($"'{startInfo.FileName}' could not be started: {e.Message}");
            return new CommandResult { Success = false, Output = e.Message };
        }
    }
}
