using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.SourceResolver;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using ScaAppClient;
using ScaAppClient.ServiceClients.AccessControl;
using ScaResolver.ScanExecutor.Sast;
using Peldera.Infra.Providers;
using Peldera.SourceResolver.Infrastructure.ResolverProviders;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace ScaResolver.ScanExecutor
{
    /// <summary>
    /// Runs one online scan or one upload of saved results. The resolver output goes to the cloud
    /// service, and the report, warnings and policy results are then read back by risk report id
    /// and scan id.
    /// </summary>
    public sealed class CloudScanExecutor
    {
        private readonly ISourceResolver _sourceResolver;
        private readonly IScaAppClient _scaAppClient;
        private readonly ISastService _sastService;
        private readonly IExtendedLogger _logger;

        public CloudScanExecutor(IScaAppClient scaAppClient,
            ISourceResolver sourceResolver,
            ISastService sastService,
            IExtendedLogger logger)
        {
            _sourceResolver = sourceResolver;
            _scaAppClient = scaAppClient;
            _sastService = sastService;
            _logger = logger;
        }

        /// <summary>
        /// Authenticate to the SCAApp, if given credentials was given. scan project, create a new project if not exist and scan the project using the SourceResolver.
        /// send the scan result to the SCAApp.
        /// </summary>
        /// <param name="projectName">The project name of the scanned project.</param>
        /// <param name="scanPath">the path for scan</param>
        /// <param name="scanArguments">The configuration of the scan.</param>
        /// <param name="accessControlCredentials">If not null - The credentials of the SCAApp.</param>
        /// <param name="scaAppUrl">The URL to the SCAApp</param>
        /// <param name="saveEvidencePath">path to save evidence</param>
        /// <param name="disableCloudAnalysis"></param>
        /// <param name="noUploadManifest"></param>
        /// <param name="sastScanArguments"></param>
        /// <param name="version"></param>
        /// <returns>The result of uploading the scan to the SCAApp</returns>
        /// <exception cref="ScaExternalServiceException">Throws when given credentails and the credentails is invalid, or if any problem ocuured while working with the SCAApp</exception>
        /// <exception cref="InvalidArgumentException">Throws when the project name or Uri was not given</exception>
        /// <exception cref="ScanExecutionException">Throws when ScanResult is null</exception>
        /// <exception cref="ClosedOperationException">Throws when trying to communicate with the SCAApp server when the connection is snapped</exception>
        public async Task<ScaAppResult> ScanProjectAsync(string projectName, string scanPath, ScanArguments scanArguments, AccessControlCredentials? accessControlCredentials,
            string scaAppUrl, string? saveEvidencePath, bool disableCloudAnalysis, bool noUploadManifest, SastScanArguments? sastScanArguments, string? version)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            // Authentication is skipped when cloud analysis is disabled, because that branch never
            // contacts the service.
            if (accessControlCredentials != null && !disableCloudAnalysis)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }

            if (disableCloudAnalysis)
            {
                // With cloud analysis disabled the only output is the evidence file. No project is
                // created and no SAST scan runs, so the returned result carries just the Completed
                // status.
                var evidenceResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);
                SaveEvidenceResults(evidenceResult, saveEvidencePath);

                return new ScaAppResult
                {
                    ScanStatusCode = ScanStatusCode.Completed
                };
            }

            // The project id must exist before the SAST task starts, because the SAST service uses
            // it to turn the project's exploitable-path setting on or off.
            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            // Start sast scan in parallel
            var sastScanTask = _sastService.ScanSastScanAsync(sastScanArguments, scanPath, projectId);

            // Dependency resolution runs while the SAST task is still pending. The SAST task is
            // awaited only after resolution finishes, so both results are ready for
            // AnalyzeRiskAsync.
            var sourceResolverResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

            var sastResult = await sastScanTask;

            // Evidence is saved before the risk analysis call, so the file is written even if the
            // upload later throws.
            SaveEvidenceResults(sourceResolverResult, saveEvidencePath);

            var result = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastResult, projectId, version);

            var scanId = result.ScanId;

            if (!noUploadManifest)
            {
                // The manifest streams opened here are passed to UploadManifestFilesAsync and are
                // not disposed in this method.
                var manifestFiles = GetManifestFiles(sourceResolverResult, scanPath);

                await _scaAppClient.UploadManifestFilesAsync(manifestFiles, scanPath, scanId);
            }

            // The report, warnings and policy fields are left unset unless the scan is Completed.
            // Callers must check ScanStatusCode before reading them.
            if (result.ScanStatusCode != ScanStatusCode.Completed)
            {
                return result;
            }

            result.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(result.RiskReportId);
            result.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(result.RiskReportId);

            result.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), result.RiskReportId.ToString());

            // A policy evaluation failure is logged and turned into an empty list, so it never
            // fails a scan that already completed.
            result.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

            return result;
        }

        /// <summary>
        /// Upload scan to the dormevia server from file:
        /// 1. Authenticate to the SCAApp, if given credentials was given.
        /// 2. create new project if not exist and scan the project using the Manifests.
        /// 3. send the scan result to the SCAApp.
        /// </summary>
        /// <param name="projectName">The project name of the scanned project.</param>
        /// <param name="manifestsPath"></param>
        /// <param name="scaAppUrl">The URL to the SCAApp</param>
        /// <param name="resolverResultPath"></param>
        /// <param name="sastScanArguments"></param>
        /// <param name="accessControlCredentials">If not null - The credentials of the SCAApp.</param>
        /// <param name="version"></param>
        /// <returns>The result of uploading the scan to the SCAApp</returns>
        /// <exception cref="ScaExternalServiceException">Throws when given credentails and the credentails is invalid, or if any problem ocuured while working with the SCAApp</exception>
        /// <exception cref="InvalidArgumentException">Throws when the project name or Uri was not given</exception>
        /// <exception cref="ScanExecutionException">Throws when ScanResult is null</exception>
        /// <exception cref="ClosedOperationException">Throws when trying to communicate with the SCAApp server when the connection is snapped</exception>
        public async Task<ScaAppResult> UploadScanFromFileAsync(
            string projectName,
            string scaAppUrl,
            string? manifestsPath,
            string? resolverResultPath,
            SastScanArguments sastScanArguments,
            AccessControlCredentials? accessControlCredentials, 
            string? version)
        {
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            if (accessControlCredentials != null)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }

            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);

            // Reading saved SAST results, or running a fresh SAST scan, overlaps with loading the
            // saved resolver file.
            var sastScanTask = GetSastResults(projectId, sastScanArguments);

            // The resolver result path is treated as non-null here. A null path fails inside the
            // StreamReader constructor, not in the earlier argument checks.
            var sourceResolverResult = await GetPreviousSourceResolverResult(resolverResultPath!);

            var sastResult = await sastScanTask;

            var result = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, sastResult, projectId, version);

            var scanId = result.ScanId;

            // Manifests are uploaded only when a manifests path is given. Their relative paths
            // from the saved result are resolved against that path.
            if (!string.IsNullOrEmpty(manifestsPath))
            {
                var manifestFiles = GetManifestFiles(sourceResolverResult, manifestsPath);

                await _scaAppClient.UploadManifestFilesAsync(manifestFiles, manifestsPath, scanId);
            }

            if (result.ScanStatusCode != ScanStatusCode.Completed)
            {
                return result;
            }

            result.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(result.RiskReportId);
            result.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(result.RiskReportId);

            result.RiskReportUrl = BuildRiskReportLink(scaAppUrl, projectId.ToString(), result.RiskReportId.ToString());

            result.PolicyEvaluation = await GetPolicyEvaluationAsync(scanId);

            return result;
        }

        /// <summary>
        /// With no saved SAST path, a fresh SAST scan runs with an empty scan path. Otherwise the
        /// saved file is read, and exploitable path is switched on because SAST results are
        /// present.
        /// </summary>
        private async Task<string> GetSastResults(Guid scaProjectId, SastScanArguments arguments)
        {
            // If a fresh scan is required, perform a new sast scan
            if (arguments.SastResultPath.IsNullOrEmpty())
            {
                return await _sastService.ScanSastScanAsync(arguments, string.Empty, scaProjectId);
            }

            // Otherwise, get the existing sast scan results
            var results = await GetPreviousSastResults(arguments.SastResultPath!);

            await _sastService.ToggleExploitablePath(scaProjectId, true);

            return results;
        }

        private static async Task<SourceResolverResult> GetPreviousSourceResolverResult(string resolverResultPath)
        {
            using var sr = new StreamReader(resolverResultPath);
            
            var jsonFileAsString = await sr.ReadToEndAsync();
            // DeserializeObject returns null for input such as the JSON literal null. That case is
            // reported as a parsing error instead of failing later on a null result.
            var resolverResult = JsonConvert.DeserializeObject<SourceResolverResult>(jsonFileAsString);

            if (resolverResult == null)
            {
                throw new ScanExecutionException(
                    $"The resolver result provided is not in the correct format. Path to the provided file {resolverResultPath}",
                    ErrorCodes.ParsingError);
            }

            return resolverResult;
        }

        private static async Task<string> GetPreviousSastResults(string sastResultPath)
        {
            var result = await File.ReadAllTextAsync(sastResultPath);

            if (result == null)
            {
                throw new ScanExecutionException(
                    $"The Sast results provided is not in the correct format. Path to the provided file {sastResultPath}",
                    ErrorCodes.ParsingError);
            }

            return result;
        }

        /// <summary>
        /// Build the risk report link.
        /// </summary>
        private static string BuildRiskReportLink(string scaAppUrl, string projectId, string riskReportId)
            => $"{scaAppUrl.TrimEnd('/')}/#/projects/{projectId}/reports/{riskReportId}/packages/all";

        /// <summary>
        /// Entries whose manifest file is missing under the scan path are dropped silently. Each
        /// kept entry opens a read-only FileStream whose ownership passes to the caller.
        /// </summary>
        private IReadOnlyCollection<FileStream> GetManifestFiles(SourceResolverResult sourceResolverResult, string scanPath)
        {
            return sourceResolverResult.DependencyResolutionResults
                .Where(resolutionResult =>
                    File.Exists(Path.Combine(scanPath, resolutionResult.PackageManagerFile))
                )
                .Select(resolutionResult => 
                {
                    var fullPath = Path.Combine(scanPath, resolutionResult.PackageManagerFile);
                    _logger.Debug($"Manifest file relative path: {resolutionResult.PackageManagerFile}, scan path: {scanPath}, full path: {fullPath}");
                    return new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                })
                .ToList();
        }

        private static void SaveEvidenceResults(SourceResolverResult? sourceResolverResult, string? saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                var directory = Path.GetDirectoryName(saveEvidencePath);
                // GetDirectoryName returns an empty string for a bare file name, which needs no
                // directory.
                if (!directory.IsNullOrEmpty() && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // CreateText overwrites any existing file at this path.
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

        private async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            try
            {
                return await _scaAppClient.GetPolicyEvaluationAsync(scanId);
            }
            catch (Exception ex)
            {
                _logger.Warning("There was a problem getting the policy evaluation.", ex);
                return new List<PolicyDto>();
            }
        }
    }
}
