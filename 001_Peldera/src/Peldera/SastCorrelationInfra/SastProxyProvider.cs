/*
 * Produces SAST results for a scan request by one of three routes, picked in order: fetch existing
 * results from the analysis server when a project id or name is set; reuse a results file found in
 * the source folder; or zip the folder's source files and hand them to the proxy client for
 * scanning. The package-scan entry point follows the zip route only and returns nothing. The
 * folder routes share the same file listing and language mapping. Each mapping call receives the
 * configured language array, and the zip holds only the mapped files, at paths relative to the
 * source folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    public class SastProxyProvider : ISastProxyProvider
    {
        private readonly ISastProxyClient _sastProxyClient;
        private readonly ISastServerProvider _sastServerProvider;
        /// <summary>
        /// Filled once from configuration and passed as the second argument to every
        /// SastLanguageProvider call.
        /// </summary>
        private readonly SastSupportedLanguages[] _unsupportedLanguages;

        /// <summary>
        /// Used with SearchOption.AllDirectories, so every file in every subfolder is listed, not
        /// only files with an extension.
        /// </summary>
        private readonly string _filesForScanSearchPattern = "*.*";
        private readonly IExtendedLogger _logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();


        public SastProxyProvider(ISastProxyClient sastProxyClient, ISastServerProvider serverProvider,
            ISastClientConfiguration configuration)
        {
            _sastProxyClient = sastProxyClient;
            _sastServerProvider = serverProvider;
            _unsupportedLanguages = configuration.GetLanguagesArray();
        }

        public async Task<string> RunSastProxyScanAsync(SastProxyScanRequest scanRequest,
            CancellationToken cancellationToken)
        {
            // A fresh id is made on each call; the overloads that take a Guid let a caller choose
            // the id instead.
            var scanId = Guid.NewGuid();
            _logger.Info("Preparing SAST scan", new { sastScanId = scanId });
            return await RunSastProxyScanAsync(scanRequest, cancellationToken, scanId);
        }

        public async Task<string> RunSastProxyScanAsync(string sourcesPath, CancellationToken cancellationToken)
        {
            var scanId = Guid.NewGuid();
            _logger.Info("Preparing SAST scan", new { sastScanId = scanId });
            return await RunSastProxyScanAsync(sourcesPath, cancellationToken, scanId);
        }

        public async Task<string> RunSastProxyScanAsync(SastProxyScanRequest scanRequest,
            CancellationToken cancellationToken, Guid scanId)
        {
            // A project id or name wins over SourceFolder even when both are set; if none of the
            // three is set, the method returns null.
            if (scanRequest.SastSettings.SastProjectId != null || scanRequest.SastSettings.SastProjectName != null)
            {
                return await ExecuteResultsOnlyScanAsync(scanRequest.SastSettings);
            }

            if (scanRequest.SastSettings.SourceFolder != null)
            {
                return await RunSastProxyScanAsync(scanRequest.SastSettings.SourceFolder, cancellationToken, scanId);
            }

            return null;
        }

        public async Task<string> RunSastProxyScanAsync(string sourcesPath, CancellationToken cancellationToken,
            Guid scanId)
        {
            // Both folder routes list files this way; an empty folder throws before any results
            // file lookup or language mapping happens.
            var files = Directory.EnumerateFiles(sourcesPath, _filesForScanSearchPattern,
                SearchOption.AllDirectories).ToList();
            if (files.Count == 0)
            {
                throw new ArgumentException("path contains no valid files");
            }

            // Contains is tested against the full path, so any file whose path includes this name
            // matches, and Find takes the first in enumeration order.
            var customerSastResultsPath = files.Find(x => x.Contains("cxsca-sast-results.json"));

            string sastResultsText;
            // A results file short-circuits the scan: no language mapping, zipping or metric takes
            // place, and the file text is returned even when publishing it fails.
            if (customerSastResultsPath != null)
            {
                sastResultsText = await File.ReadAllTextAsync(customerSastResultsPath, cancellationToken);
                await SendSastResults(sastResultsText, scanId, cancellationToken);
                return sastResultsText;
            }

            // Timing starts only on the scanning route, and its metric is sent from the finally
            // block, which the language check below does not reach.
            var watch = Stopwatch.StartNew();
            var filesByLanguages =
                SastLanguageProvider.MapRelevantSourceFilesByLanguages(files, _unsupportedLanguages);
            if (filesByLanguages.Count == 0)
            {
                string[] unsupportedExtensions =
                    SastLanguageProvider.GetUnsupportedFileExtensions(files, _unsupportedLanguages);
                _logger.Error("Found 0 files of supported languages for sast scan in path", null,
                    new {scanId, Extensions = string.Join(",", unsupportedExtensions)});
                // Thrown before the try block, so no metric is sent for a folder with no supported
                // files.
                throw new ArgumentException("path contains no currently supported languages");
            }

            _logger.Info("Starting sast scans", new {ScanAmount = filesByLanguages.Keys.Count,
                Languages = filesByLanguages.Keys.Select(c => c.ToString()).Aggregate((x,y)=> x+","+y)});
            
            var languages = filesByLanguages.Keys.ToArray();
            var paths = filesByLanguages.Values.SelectMany(x => x).ToList();

            try
            {
                await using (var zipToUpload = ZipCompress(paths, sourcesPath))
                {
                    // ToArray copies the whole buffer regardless of stream position, so the stream
                    // does not need rewinding after zipping.
                    var arrayBytes = zipToUpload.ToArray();

                    try
                    {
                        sastResultsText = await _sastProxyClient.RunSastProxyScanAsync(arrayBytes, languages,
                            scanId, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        _logger.Error("RunSastProxyScanAsync failed", e, new {Languages = languages});
                        // The exception is rethrown after logging; the finally block still records
                        // the elapsed time and file count.
                        throw;
                    }
                }


                _logger.Info("Finished Customer SAST scan", sourcesPath);
                return sastResultsText;
            }
            finally
            {
                watch.Stop();
                CalculateAndSendMetrics(sourcesPath, watch, paths);
            }
        }

        /// <summary>
        /// The archive is opened with leaveOpen true, so disposing it writes the zip directory into
        /// the MemoryStream without closing it; the caller owns and disposes the returned stream.
        /// </summary>
        private MemoryStream ZipCompress(IReadOnlyCollection<string> files, string rootDirectory)
        {
            var zipFile = new MemoryStream();
            using (var archive = new ZipArchive(zipFile, ZipArchiveMode.Create, true))
            {
                foreach (var file in files)
                {
                    // Entry names come from DirectoryUtils.GetRelativeFilePath against the scanned
                    // root, so the archive keeps the folder layout beneath that root.
                    using (var filestream = archive.CreateEntry(DirectoryUtils.GetRelativeFilePath(file, rootDirectory))
                        .Open())
                    {
                        filestream.Write(File.ReadAllBytes(file));
                        filestream.Flush();
                    }
                }

                return zipFile;
            }
        }

        /// <summary>
        /// Every failure, including empty text and a false result from the publish call, is caught
        /// and logged here and is not passed on to the caller.
        /// </summary>
        private async Task SendSastResults(string sastResultsText, Guid scanId, CancellationToken cancellationToken)
        {
            try
            {
                _logger.Info("Sending sast results to sast-proxy for publish", new {scanId});
                // Empty text throws into the catch below, so an empty results file is logged as an
                // error while the caller still returns that empty text.
                if (sastResultsText.IsNullOrEmpty())
                {
                    _logger.Error($"Empty SAST results for scan {scanId}", null, null);
                    throw new ArgumentException("Empty sast results found in cxsca-sast-results file");
                }

                var sastResults = new SastResultsDto
                {
                    SastRawResults = CompressSastResults(sastResultsText)
                };
                if (await _sastProxyClient.PublishSastResultsAsync(scanId, sastResults, cancellationToken))
                {
                    _logger.Info("Sast results successfully sent to sast-proxy",
                        new {scanId, compressedSastResultsLength = sastResults.SastRawResults.Length});
                }
                else
                {
                    // A false return from the client is turned into an exception only so that the
                    // shared catch logs it.
                    throw new HttpRequestException($"Error publishing results to ResultsService for scan {scanId}");
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed publish sast results to sast-proxy", e, scanId);
            }
        }

        /// <summary>
        /// Unlike the scanning route, this path does not time the work, and it uses a dedicated
        /// exception type when no supported languages are found.
        /// </summary>
        public async Task CreateSastProxyPackageScanAsync(string sourcesPath, string packageId,
            CancellationToken cancellationToken)
        {
            var files = Directory.EnumerateFiles(sourcesPath, _filesForScanSearchPattern,
                SearchOption.AllDirectories).ToList();
            if (files.Count == 0)
            {
                throw new ArgumentException("path contains no valid files");
            }

            var filesByLanguages = SastLanguageProvider.MapRelevantSourceFilesByLanguages(files, _unsupportedLanguages);
            if (filesByLanguages.Count == 0)
            {
                throw new NoSupportedLanguagesException("No code files of supported languages found in " + packageId);
            }

            var languages = filesByLanguages.Keys.ToArray();
            var paths = filesByLanguages.Values.SelectMany(x => x).ToList();

            using (var zipToUpload = ZipCompress(paths, sourcesPath))
            {
                var arrayBytes = zipToUpload.ToArray();
                try
                {
                    _logger.Info("sending the following languages to sast proxy", new {PackageId = packageId, LanguageCount = languages.Length, Languages = string.Join(',',languages.Select(c=> c.ToString()))});

                    await _sastProxyClient.CreateSastProxyPackageScanAsync(arrayBytes, packageId, languages,
                        cancellationToken);
                }
                catch (EngineException engineException)
                {
                    _logger.Warning("CreateSastProxyPackageScanAsync failed", engineException,
                        new {Language = string.Join(',', languages), PackageId = packageId});
                    throw;
                }
                catch (Exception e)
                {
                    _logger.Error("CreateSastProxyPackageScanAsync failed", e, new {Language = languages, PackageId = packageId});
                    throw;
                }
            }
        }

        /// <summary>
        /// Records one metric per scan, with elapsed milliseconds as the value and the number of
        /// zipped files as a dimension.
        /// </summary>
        private void CalculateAndSendMetrics(string sourcesPath, Stopwatch watch, List<string> paths)
        {
            _logger.BuildMetric("SastCodeScan")
                .WithDimension("SourcesPath", sourcesPath)
                .WithDimension("FilesCount", paths.Count.ToString())
                .WithMillisecondsValue(watch.ElapsedMilliseconds)
                .Send();
        }

        private async Task<string> ExecuteResultsOnlyScanAsync(SastServerSettings settings)
        {
            string resultsText = null;
            // The callback stores the results in a local, which is returned only when the provider
            // reports success; otherwise a warning is logged and null is returned.
            if (!await _sastServerProvider.TryGetExploitablePathResultsAsync(settings, (results) => { resultsText = results; }).ConfigureAwait(false))
            {
                _logger.Warning("ExecuteResultsOnlyScanAsync failed",null,new {sastProjectId = settings.SastProjectId});
                return null;
            }

            return resultsText;
        }
        
        /// <summary>
        /// Text that already parses as base64 is sent unchanged; anything else is compressed and
        /// then base64-encoded, so the DTO always carries base64.
        /// </summary>
        private string CompressSastResults(string sastRawResults)
        {
            if (IsBase64String(sastRawResults))
            {
                return sastRawResults;
            }

            return Convert.ToBase64String(StringCompressor.CompressString(sastRawResults));
        }

        private bool IsBase64String(string base64)
        {
            // A buffer as long as the string is always large enough, because base64 decodes to
            // fewer bytes than characters: 4 characters yield at most 3 bytes.
            Span<byte> buffer = new Span<byte>(new byte[base64.Length]);
            return Convert.TryFromBase64String(base64, buffer, out _);
        }
    }
}
