/*
 * Drives a scan through the scanning proxy's REST API. The zip and language list are posted to
 * start a scan, the returned status link is polled until the scan leaves the Running state, and
 * the results link is then fetched. Starting a scan is retried for up to six minutes while the
 * proxy reports that no engine is available, and each HTTP call is itself repeated up to the
 * configured retry count. With engine discovery on, the proxy host is resolved to addresses that
 * are tried one by one. Failed responses become EngineException, with a reason read from the body,
 * or HttpRequestException; publishing results is a separate single post that records a metric.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SastCorrelationInfra.DnsResolution;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;
using Newtonsoft.Json;
using RestSharp;

namespace Peldera.SastCorrelationInfra
{
    public class NoSupportedLanguagesException : Exception
    {
        public NoSupportedLanguagesException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Carries a reason string that callers compare against; EngineNotAvailable in particular makes
    /// the start-scan loop wait and try again.
    /// </summary>
    public sealed class EngineException : Exception
    {
        public string Reason { get; }

        /// <summary>
        /// Used when Json.NET builds the exception from a 424 response body: the body's reason
        /// value binds to this parameter by name, and the message stays the default.
        /// </summary>
        [JsonConstructor]
        public EngineException(string reason)
        {
            Reason = reason;
        }

        public EngineException(string reason, string message) : base(
            $"Engine scan failed for {reason}, inner message : [{message}]")
        {
            Reason = reason;
        }

        public EngineException(string reason, string message, Exception innerException) : base(
            $"Engine scan failed for {reason}, inner message : [{message}]", innerException)
        {
            Reason = reason;
        }
    }

    public sealed class SastProxyClient : ISastProxyClient
    {
        private readonly ISastClientConfiguration _configuration;
        private readonly RestClient _restClient;

        private readonly string _startScanResource;
        private readonly string _startScanPackageResource;
        private readonly string _publishResultsResource;

        private readonly IExtendedLogger _logger;
        /// <summary>
        /// Upper bound, in seconds, on how long RetryUntilResultOrTimeout keeps trying to start a
        /// scan.
        /// </summary>
        private const int StartScanTimeoutSeconds = 360;
        private readonly IDnsResolutionService _dnsResolutionService;

        public SastProxyClient(ISastClientConfiguration configuration, IExtendedLogger logger)
        {
            _configuration = configuration;
            _logger = logger;
            // The resources below are relative to SastProxyHost, and the API version is fixed into
            // the scan paths when the client is built.
            _restClient = new RestClient(configuration.SastProxyHost);
            _startScanResource = $"scanservice/api/{configuration.SastProxyApiVersion}/scan";
            _startScanPackageResource = $"scanservice/api/{configuration.SastProxyApiVersion}/packagescan";
            _publishResultsResource = $"scanservice/raw-results";
            _dnsResolutionService = new DnsResolutionService(new DnsWrapper());
        }

        /// <summary>
        /// Start, wait and fetch must run in this order, because the status and results links come
        /// from the start response. The returned value is the results body deserialized as a JSON
        /// string.
        /// </summary>
        public async Task<string> RunSastProxyScanAsync(byte[] scanZipFile, SastSupportedLanguages[] sastSupportedLanguages, Guid scanId, CancellationToken cancellationToken)
        {
            var sastStartScanResponse = await RetryUntilResultOrTimeout(StartPostScanAsync, scanZipFile,
                sastSupportedLanguages, TimeSpan.FromSeconds(StartScanTimeoutSeconds), scanId, cancellationToken);

            await WaitForScanToFinishAsync(sastStartScanResponse.StatusLink, cancellationToken);
            return await GetResultsAsync(sastStartScanResponse.ResultsStringLink, cancellationToken);
        }

        public async Task CreateSastProxyPackageScanAsync(
            byte[] scanZipFile, 
            string packageId, 
            SastSupportedLanguages[] languages,
            CancellationToken cancellationToken)
        {
            // Unlike a normal scan, this neither waits nor fetches results. ValidateResponse is
            // called only so that a failed response throws, and its deserialized value is dropped.
            var resource = $"{_startScanPackageResource}/{packageId}";

            var request = new RestRequest(resource, Method.POST);
            request.AddFileBytes("src.zip", scanZipFile, "src.zip", "application/zip");
            request.AddParameter("languages", JsonConvert.SerializeObject(languages), ParameterType.GetOrPost);

            // The same request object is sent again on each retry.
            var response = await SendWithRetriesAsync(async () =>
            {
                return await this._restClient.ExecutePostAsync(request, cancellationToken);
            }, cancellationToken).ConfigureAwait(false);

            ValidateResponse<SastStartScanResponse>(response);
        }


        /// <summary>
        /// Repeats task until it returns a response or timeSpan has passed since the first attempt.
        /// Only an EngineException with reason EngineNotAvailable leads to a wait of
        /// StatusCheckIntervalInSeconds and another try. Any other exception stops the loop with no
        /// response. Elapsed time is checked only between attempts, so a slow attempt can run past
        /// the limit. Example: with a 5-second interval and quick attempts, about 72 tries fit into
        /// 360 seconds.
        /// </summary>
        private async Task<SastStartScanResponse> RetryUntilResultOrTimeout(
            Func<byte[], string, SastSupportedLanguages[], Guid,CancellationToken, Task<SastStartScanResponse>> task,
            byte[] scanZipFile,
            SastSupportedLanguages[] sastSupportedLanguages,
            TimeSpan timeSpan,
            Guid scanId,
            CancellationToken cancellationToken)
        {
            var success = false;
            SastStartScanResponse sastStartScanResponse = null;
            var sw = new Stopwatch();
            sw.Start();
            while (!success && sw.ElapsedMilliseconds < timeSpan.TotalMilliseconds)
            {
                try
                {
                    sastStartScanResponse =
                        await task(scanZipFile, _startScanResource, sastSupportedLanguages, scanId, cancellationToken)
                            .ConfigureAwait(false);

                    _logger.Info($"Engine found after {sw.Elapsed.TotalSeconds} seconds");
                    success = true;
                }
                catch (EngineException ex)
                {
                    if (ex.Reason == "EngineNotAvailable")
                    {
                        await Task.Delay(TimeSpan.FromSeconds(_configuration.StatusCheckIntervalInSeconds),
                            cancellationToken).ConfigureAwait(false);
                        success = false;
                    }
                    else
                    {
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed getting response from SastProxy", ex);
                    success = true;
                }
            }

            sw.Stop();

            // The loop ends without a response either when time ran out or when a non-retryable
            // error stopped it, and callers see both cases as EngineNotAvailable.
            if (sastStartScanResponse == null)
            {
                throw new EngineException("EngineNotAvailable",
                    "unable to start scan");
            }

            return sastStartScanResponse;
        }

        private async Task<SastStartScanResponse> StartPostScanAsync(byte[] scanZipFile, string scanResource, SastSupportedLanguages[] languages, Guid scanId, CancellationToken cancellationToken)
        {
            // Multipart form: the zip as file src.zip, the languages as a JSON array string, and
            // the scan id as a form value.
            var request = new RestRequest(scanResource ?? "", Method.POST);
            request.AddFileBytes("src.zip", scanZipFile, "src.zip", "application/zip");
            request.AddParameter("languages", JsonConvert.SerializeObject(languages), ParameterType.GetOrPost);
            request.AddParameter("scanId", scanId);
            
            IRestResponse response;
            // If discovery fails in any way, for example a failed DNS lookup, an empty address list
            // or no address answering at all, the request is posted through the host-named client
            // instead.
            if (_configuration.UseSastEngineDiscovery)
            {
                try
                {
                    response = await SendWithRetriesToAllIpsAsync(request, cancellationToken)
                               ?? await SendWithRetriesAsync(this._restClient, request, cancellationToken);
                }
                catch (Exception e)
                {
                    _logger.Error("Failed Sast Engine Discovery. Falling back to regular method", e);
                    response = await SendWithRetriesAsync(this._restClient, request, cancellationToken);
                }
            }
            else
            {
                response = await SendWithRetriesAsync(this._restClient, request, cancellationToken);
            }

            // A 424 response throws EngineException here, so RetryUntilResultOrTimeout can decide
            // whether to retry.
            return ValidateResponse<SastStartScanResponse>(response);
        }

        /// <summary>
        /// The deadline is fixed before the first poll, and each iteration waits before polling, so
        /// the first status check comes one interval after the call. Any status other than Running
        /// ends the wait without error. Example: ScanTimeoutInMinutes of 30 with a 10-second
        /// interval allows about 180 polls, after which a scan still running throws
        /// TimeoutException.
        /// </summary>
        private async Task WaitForScanToFinishAsync(string statusResource, CancellationToken cancellationToken)
        {
            var timeoutDate = DateTime.UtcNow.AddMinutes(_configuration.ScanTimeoutInMinutes);
            var statusRequest = new RestRequest(statusResource);
            bool running;
            do
            {
                await Task.Delay(TimeSpan.FromSeconds(_configuration.StatusCheckIntervalInSeconds), cancellationToken);

                var response = await SendWithRetriesAsync(async () =>
                    await _restClient.ExecuteGetAsync(statusRequest, cancellationToken), cancellationToken);
                // Each poll goes through the HTTP retries, and a poll that still fails after them
                // throws out of the wait.
                var status = ValidateResponse<SastStatusResponseDdo>(response).Status;

                running = status == SastStatusRespones.Running;
            }
            while (running && DateTime.UtcNow < timeoutDate);

            if (running)
            {
                _logger.Error("Sast engine exceeded timeout", errorOutput: _configuration.ScanTimeoutInMinutes);
                throw new TimeoutException("Sast engine exceeded timeout");
            }
        }

        private async Task<string> GetResultsAsync(string resultsResource, CancellationToken cancellationToken)
        {
            var resultRequest = new RestRequest(resultsResource);
            var response = await SendWithRetriesAsync(
                async () => await _restClient.ExecuteGetAsync(resultRequest, cancellationToken), cancellationToken).ConfigureAwait(false);
            // The body is parsed as JSON, so results come back unchanged only when they arrive as
            // a JSON string literal.
            return ValidateResponse<string>(response);
        }

        /// <summary>
        /// Runs sendLogic until it returns a successful response or Retries attempts have been
        /// made, pausing one second after every attempt, including the last and any successful one.
        /// The loop always runs at least once, so Retries of 0 or 1 means a single attempt and
        /// Retries of 3 means up to three. Exceptions from sendLogic are not caught. An
        /// unsuccessful last response is returned for the caller to validate.
        /// </summary>
        private async Task<IRestResponse> SendWithRetriesAsync(Func<Task<IRestResponse>> sendLogic, CancellationToken cancellationToken)
        {
            var currentTry = 1;
            IRestResponse response;
            do
            {
                _logger.Debug("sending sast request", new {Attempt = currentTry});
                response = await sendLogic.Invoke();
                await Task.Delay(1000, cancellationToken);
                currentTry++;
            } while (!response.IsSuccessful && currentTry <= _configuration.Retries);

            return response;
        }
        
        /// <summary>
        /// Same retry rule as the overload above, posting request and logging the full URL of each
        /// attempt.
        /// </summary>
        private async Task<IRestResponse> SendWithRetriesAsync(IRestClient client, IRestRequest request, CancellationToken cancellationToken)
        {
            var currentTry = 1;
            IRestResponse response;
            do
            {
                _logger.Info("Sending sast request", new {Attempt = currentTry, RequestUrl = client.BuildUri(request).ToString()});
                response = await this._restClient.ExecutePostAsync(request, cancellationToken).ConfigureAwait(false);
                await Task.Delay(1000, cancellationToken);
                currentTry++;
            } while (!response.IsSuccessful && currentTry <= _configuration.Retries);

            return response;
        }

        /// <summary>
        /// Resolves SastProxyHost to a list of addresses and posts to each in order, one attempt
        /// per address, until one answers successfully. currentTry doubles as the list index, so
        /// with three addresses the attempts go to items 0, 1 and 2. Exceptions are logged and the
        /// next address is tried. If none succeeds, the most recent response received is returned,
        /// or null if there was none.
        /// </summary>
        private async Task<IRestResponse> SendWithRetriesToAllIpsAsync(IRestRequest request, CancellationToken cancellationToken)
        {
            var currentTry = 1;
            IRestResponse response = null;
            _logger.Info("Getting sast proxy ips by dns resolver for " + _configuration.SastProxyHost);
            var sastProxyIps = await _dnsResolutionService.ResolveAddressAsync(_configuration.SastProxyHost);
            _logger.Info($"Got {sastProxyIps.Count} ips", new {Ips = string.Join(',', sastProxyIps)});

            // A null or empty list throws here, and StartPostScanAsync catches that and falls back
            // to the host-named client.
            Ensure.NotNullOrEmpty("sastProxyIps", sastProxyIps);

            
            bool success;
            do
            {
                var sastProxyIp = sastProxyIps[currentTry - 1];
                try
                {
                    // Each address becomes a separate client base URL, and the request's relative
                    // resource is resolved against it.
                    var sastRestClient = new RestClient(sastProxyIp);
                    _logger.Info("Sending sast request", new {Attempt = currentTry, RequestUrl = sastRestClient.BuildUri(request).ToString()});
                    response = await sastRestClient.ExecutePostAsync(request, cancellationToken).ConfigureAwait(false);
                    await Task.Delay(200, cancellationToken);
                    success = response.IsSuccessful;
                }
                catch (EngineException e)
                {
                    success = false;
                    if (e.Reason == "EngineNotAvailable")
                    {
                        _logger.Info("Engine not available", new {currentTry, sastProxyIp});
                    }
                    else
                    {
                        _logger.Error("Unknown sast engine error", e, new {currentTry, sastProxyIp});
                    }
                }
                catch (Exception e)
                {
                    success = false;
                    _logger.Error("Unknown error when trying to call sast proxy", e);
                }

                currentTry++;
            } while (!success && currentTry <= sastProxyIps.Count);

            if (!success)
            {
                _logger.Error("Failed finding an available engine");
            }
            else
            {
                _logger.Info("Found a SAST engine");
            }
            
            return response;
        }

        /// <summary>
        /// Success is judged by the response's IsSuccessful flag, and the body is then deserialized
        /// as T. A 424 Failed Dependency body is read as an EngineException, whose reason is logged
        /// before it is thrown as is. Any other failure throws HttpRequestException naming the
        /// response URI. Example: a 424 whose body has reason EngineNotAvailable makes
        /// RetryUntilResultOrTimeout wait and try again.
        /// </summary>
        private T ValidateResponse<T>(IRestResponse response)
        {
            if (response.IsSuccessful)
            {
                return JsonConvert.DeserializeObject<T>(response.Content);
            }

            if (response.StatusCode == System.Net.HttpStatusCode.FailedDependency)
            {
                var reasonException = JsonConvert.DeserializeObject<EngineException>(response.Content);
                // Json.NET returns null for an empty or null body, and this check keeps that null
                // from reaching the throw below.
                Ensure.NotNull("reasonException", reasonException);

                _logger.Warning("request failed due to " + reasonException.Reason + ", full error: [" +
                                      response.Content + "]", response.ErrorException);
                throw reasonException;
            }


            _logger.Error("Got unsuccessful response from sast engine", response.ErrorException, response);
            throw new HttpRequestException("Got unsuccessful response from sast engine. " +
                                           response.ResponseUri);
        }

        /// <summary>
        /// Posts the results as JSON to raw-results/{scanId} once, without retries, and reports the
        /// outcome through the returned flag instead of throwing. The metric is sent for both
        /// outcomes and records the length of SastRawResults as ContentLength.
        /// </summary>
        public async Task<bool> PublishSastResultsAsync(Guid scanId, SastResultsDto sastResultsDto,
            CancellationToken cancellationToken)
        {
            var resource = $"{_publishResultsResource}/{scanId}";
            var request = new RestRequest(resource);

            request.AddJsonBody(sastResultsDto);
                
            var response = await _restClient.ExecutePostAsync(request, cancellationToken);

            _logger.BuildMetric("SastCompressedResultsPublish")
                .WithDimension("ScanId", scanId.ToString())
                .WithDimension("ContentLength", sastResultsDto.SastRawResults.Length.ToString())
                .WithDimension("IsSuccessful", response.IsSuccessful.ToString())
                .Send();

            return response.IsSuccessful;
        }
    }
}
