/*
 * Runs a local dependency scan and, when a SAST results path is configured, a SAST scan, writing
 * both results to files rather than sending them anywhere. ScanProject fixes the order: resolver
 * scan, then the optional SAST scan saved as raw text, then the resolver result serialised as
 * JSON. The two static helpers share one pattern: skip a blank path, create a missing parent
 * directory, and wrap permission errors in ScanExecutionException. The returned result always has
 * status Completed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using ScaAppClient;
using ScaResolver.ScanExecutor.Sast;
using Newtonsoft.Json;
using Peldera.Infra.Providers;
using Peldera.SourceResolver.Infrastructure.ResolverProviders;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace ScaResolver.ScanExecutor
{
    public sealed class OfflineScanExecutor
    {
        private readonly ISourceResolver _sourceResolver;
        private readonly ISastService _sastService;

        public OfflineScanExecutor(ISourceResolver sourceResolver, ISastService sastService)
        {
            _sastService = sastService;
            _sourceResolver = sourceResolver;
        }

        public async Task<ScaAppResult> ScanProject(string scanPath, string? outputFilePath, ScanArguments scanArguments, SastScanArguments sastScanArguments)
        {
            Ensure.NotNull(nameof(scanArguments), scanArguments);

            var resolverResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);
            
            // SAST runs only when an output path for it is given. The call passes no project id,
            // so SastService leaves project settings alone. A failed SAST scan comes back as an
            // empty string, which is still written.
            if (!sastScanArguments.SastResultPath!.IsNullOrEmpty())
            {
                var sastResult = await _sastService.ScanSastScanAsync(sastScanArguments, scanPath);
                SaveSastResults(sastResult, sastScanArguments.SastResultPath);
            }

            SaveEvidenceResults(resolverResult, outputFilePath);

            // The scan id comes from the resolver's scan metadata. No risk data is set because
            // nothing is uploaded in this mode.
            return new ScaAppResult
            {
                ScanId = resolverResult.ScanMetadata.ScanArguments.ScanId,
                ScanStatusCode = ScanStatusCode.Completed
            };
        }

        private static void SaveEvidenceResults(SourceResolverResult sourceResolverResult, string? saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(saveEvidencePath);
                // An empty directory means a bare file name relative to the current directory, so
                // there is nothing to create.
                if (!directory.IsNullOrEmpty() && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // CreateText overwrites an existing file. Only UnauthorizedAccessException is
                // translated; other IO errors propagate unchanged.
                using var file = File.CreateText(saveEvidencePath);
                var serializer = new JsonSerializer();

                serializer.Serialize(file, sourceResolverResult);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException(
                    $"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}",
                    ErrorCodes.InsufficientPermissions, ex);
            }
        }

        private static void SaveSastResults(string sastResult, string? sastResultsFilePath)
        {
            if (sastResultsFilePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(sastResultsFilePath);
                if (!directory.IsNullOrEmpty() && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // WriteAllText overwrites an existing file, so an empty result from a failed SAST
                // scan leaves an empty file.
                File.WriteAllText(sastResultsFilePath, sastResult);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new ScanExecutionException(
                    $"Cannot save sast results, not enough permissions for the path: {sastResultsFilePath}",
                    ErrorCodes.InsufficientPermissions, ex);
            }
        }
    }
}
