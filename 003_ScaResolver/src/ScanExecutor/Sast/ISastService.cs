/*
 * Declares a SAST scan of a folder yielding a string, and toggling a project's exploitable-path
 * setting.
 */
using System;
using System.Threading.Tasks;

namespace ScaResolver.ScanExecutor.Sast
{
    public interface ISastService
    {
        Task<string> ScanSastScanAsync(SastScanArguments arguments, string scanPath, Guid scaProjectId = default);

        Task ToggleExploitablePath(Guid scaProjectId, bool enableExploitablePath);
    }
}
