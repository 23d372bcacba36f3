/*
 * Talks to the cloud service over REST through RestSharp. ScaAppConnection holds one client for
 * access control and one for the API, both built from IScaAppClientConfiguration with the proxy
 * from IClientProxyService. AuthenticateAsync stores the access token, and every later API call
 * through the connection carries it as a Bearer header. ScaAppClient and RiskReportExporter send
 * their requests through that shared connection. Its generic ExecuteAsync turns an unsuccessful
 * answer into HttpRequestException and a successful one into the deserialized JSON.
 * ScanRiskCalculator decides from a risk report summary whether a severity threshold is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;
using RestSharp;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.ServiceClients.Settings.DTO;
using ScaResolver.Configuration;

namespace ScaAppClient
{
    public enum ScanStatusCode
    {
        Completed,
        Failed
    }

    public sealed class ScaAppResult
    {
        public Guid ScanId { get; set; }
        public Guid RiskReportId { get; set; }
        public ScanStatusCode ScanStatusCode { get; set; }
        public RiskReportSummaryDto RiskReportSummary { get; set; }
        public IReadOnlyCollection<RiskReportWarningDto> RiskReportWarnings { get; set; }
        /// <summary>
        /// Starts as an empty array, so an answer without this field still gives an empty
        /// collection; an explicit JSON null replaces it with null.
        /// </summary>
        public IReadOnlyCollection<PolicyDto> PolicyEvaluation { get; set; } = Array.Empty<PolicyDto>();
        public string RiskReportUrl { get; set; }
    }

    /// <summary>
    /// Every call but AuthenticateAsync goes to the API client and carries the token only once
    /// AuthenticateAsync has succeeded on the shared connection.
    /// </summary>
    public interface IScaAppClient
    {
        Task AuthenticateAsync(AccessControlCredentials credentials);
        Task<Guid> GetOrCreateProjectAsync(string projectName);
        Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult resolverResult, string sastResult, Guid projectId, string version);
        Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);
        Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);
        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);
        Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);
        Task<ProjectBasicSettings> GetProjectSettings(Guid projectId);
        Task UpsertProjectSettings(Guid projectId, ProjectBasicSettings settings);
    }

    /// <summary>
    /// The cloud service's REST calls; the access token lives in the shared connection, so every
    /// client resolved after the authentication uses it.
    /// </summary>
    public sealed class ScaAppClient : IScaAppClient
    {
        private readonly ScaAppConnection _connection;

        public ScaAppClient(ScaAppConnection connection)
        {
            _connection = connection;
        }

        public Task AuthenticateAsync(AccessControlCredentials credentials) => _connection.AuthenticateAsync(credentials);

        /// <summary>
        /// Looks the project up by name first and creates it only when the lookup answers 404. Any
        /// other failed lookup, 500 for example, goes straight to ProjectCreationException without
        /// a POST. Either answer is read as ProjectDto, of which only Id is returned.
        /// </summary>
        public async Task<Guid> GetOrCreateProjectAsync(string projectName)
        {
            var response = await _connection.ExecuteAsync(new RestRequest("projects", Method.GET).AddQueryParameter("name", projectName));
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                response = await _connection.ExecuteAsync(ScaAppConnection.JsonRequest("projects", Method.POST, new ProjectDto { Name = projectName }));
            }

            if (response.IsSuccessful)
            {
                return JsonConvert.DeserializeObject<ProjectDto>(response.Content).Id;
            }

            throw new ProjectCreationException($"Project '{projectName}' could not be found or created: {ScaAppConnection.Describe(response)}");
        }

        /// <summary>
        /// The anonymous body is serialized with the names ResolverResult, SastResult and Version;
        /// a failed answer throws HttpRequestException instead of returning a result.
        /// </summary>
        public Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult resolverResult, string sastResult, Guid projectId, string version) =>
            _connection.ExecuteAsync<ScaAppResult>(ScaAppConnection.JsonRequest($"projects/{projectId}/risk-analysis", Method.POST,
                new { ResolverResult = resolverResult, SastResult = sastResult, Version = version }));

        /// <summary>
        /// Takes ownership of the streams: each is disposed once its bytes are copied, so the
        /// caller must not read them afterwards. All files go into one multipart POST under the
        /// form name files, each named by its path relative to scanPath.
        /// </summary>
        public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId)
        {
            if (manifestFiles.Count == 0)
            {
                return;
            }

            var request = new RestRequest($"scans/{scanId}/manifests", Method.POST);
            foreach (var file in manifestFiles)
            {
                using (file)
                using (var content = new MemoryStream())
                {
                    // The file is buffered in memory because the stream is disposed at the end of
                    // this block, before the request is sent.
                    await file.CopyToAsync(content);
                    request.AddFile("files", content.ToArray(), DirectoryUtils.GetRelativeFilePath(file.Name, scanPath));
                }
            }

            await _connection.ExecuteAsync<object>(request);
        }

        public Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId) =>
            _connection.ExecuteAsync<RiskReportSummaryDto>(new RestRequest($"risk-reports/{riskReportId}/summary", Method.GET));

        /// <summary>
        /// async and await are needed here: a Task&lt;List&lt;T&gt;&gt; cannot be returned as
        /// Task&lt;IReadOnlyCollection&lt;T&gt;&gt;, but an awaited List&lt;T&gt; converts
        /// implicitly.
        /// </summary>
        public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId) =>
            await _connection.ExecuteAsync<List<RiskReportWarningDto>>(new RestRequest($"risk-reports/{riskReportId}/warnings", Method.GET));

        public async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId) =>
            await _connection.ExecuteAsync<List<PolicyDto>>(new RestRequest($"policy-evaluation/scans/{scanId}", Method.GET));

        public Task<ProjectBasicSettings> GetProjectSettings(Guid projectId) =>
            _connection.ExecuteAsync<ProjectBasicSettings>(new RestRequest($"projects/{projectId}/settings", Method.GET));

        public Task UpsertProjectSettings(Guid projectId, ProjectBasicSettings settings) =>
            _connection.ExecuteAsync<object>(ScaAppConnection.JsonRequest($"projects/{projectId}/settings", Method.PUT, settings));

        private sealed class ProjectDto
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// The REST clients of the access control and the API, with the access token got by the
    /// authentication and sent with every API call.
    /// </summary>
    public sealed class ScaAppConnection
    {
        private readonly RestClient _accessControlClient;
        private readonly RestClient _apiClient;
        /// <summary>
        /// Null until AuthenticateAsync succeeds; calls made before then go out without an
        /// Authorization header.
        /// </summary>
        private string _accessToken;

        public ScaAppConnection(IScaAppClientConfiguration configuration, IClientProxyService clientProxyService)
        {
            var proxy = clientProxyService.GetClientProxy();
            _accessControlClient = new RestClient(configuration.AccessControlUrl) { Proxy = proxy };
            _apiClient = new RestClient(configuration.ApiUrl) { Proxy = proxy };
        }

        /// <summary>
        /// A refused sign-in (401 or 400) is a failed authentication; any other answer without a
        /// token, a connection error among them, is unexpected.
        /// </summary>
        public async Task AuthenticateAsync(AccessControlCredentials credentials)
        {
            // RestSharp sends these as form fields of the POST. account is always sent, followed
            // by either the password grant with username and password, or the sso grant with the
            // provider name.
            var request = new RestRequest("connect/token", Method.POST);
            request.AddParameter("account", credentials.Account);
            // Empty counts as no provider, so credentials built with the username and password
            // constructor, whose SsoProviderName is null, take the password branch.
            if (credentials.SsoProviderName.IsNullOrEmpty())
            {
                request.AddParameter("grant_type", "password");
                request.AddParameter("username", credentials.Username);
                request.AddParameter("password", credentials.Password);
            }
            else
            {
                request.AddParameter("grant_type", "sso");
                request.AddParameter("sso_provider", credentials.SsoProviderName);
            }

            var response = await _accessControlClient.ExecuteAsync(request);
            // Checked before IsSuccessful, so these two codes never reach the token parsing.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
            {
                throw new AuthenticationFailedException($"Authentication refused for account '{credentials.Account}'");
            }

            // Only a successful answer is parsed. A body that is not a JSON object makes
            // JObject.Parse throw here, while a JSON object without access_token gives null and
            // falls to the exception below.
            var token = response.IsSuccessful ? JObject.Parse(response.Content)["access_token"]?.ToString() : null;
            if (token.IsNullOrEmpty())
            {
                throw new UnexpectedAuthenticationResponseException(Describe(response));
            }

            // Set only after every check passed, so a failed attempt keeps any earlier token.
            _accessToken = token;
        }

        /// <summary>
        /// Hands back RestSharp's response as it is; a failed status or transport error does not
        /// throw here, so callers check IsSuccessful themselves.
        /// </summary>
        public Task<IRestResponse> ExecuteAsync(IRestRequest request)
        {
            if (_accessToken != null)
            {
                request.AddHeader("Authorization", "Bearer " + _accessToken);
            }

            return _apiClient.ExecuteAsync(request);
        }

        /// <summary>
        /// For example, a 404 on GET projects/x/settings throws HttpRequestException with the
        /// message "GET projects/x/settings: 404 " followed by the body.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(IRestRequest request)
        {
            var response = await ExecuteAsync(request);
            if (!response.IsSuccessful)
            {
                throw new HttpRequestException($"{request.Method} {request.Resource}: {Describe(response)}");
            }

            return JsonConvert.DeserializeObject<T>(response.Content);
        }

        public static IRestRequest JsonRequest(string resource, Method method, object body) =>
            new RestRequest(resource, method).AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);

        /// <summary>
        /// Completed means an HTTP answer arrived, whatever its status, so the code and body are
        /// shown, as in "500 {...}". Otherwise no answer came and RestSharp's error message is
        /// used.
        /// </summary>
        public static string Describe(IRestResponse response) =>
            response.ResponseStatus == ResponseStatus.Completed
                ? $"{(int)response.StatusCode} {response.Content}"
                : response.ErrorMessage;
    }

    public interface IClientProxyService
    {
        IWebProxy GetClientProxy();
    }

    /// <summary>
    /// The proxy configured for the tool's own HTTP calls, or null to go direct.
    /// </summary>
    public sealed class ClientProxyService : IClientProxyService
    {
        private readonly IScaAppClientConfiguration _configuration;
        private readonly IExtendedLogger _logger;

        public ClientProxyService(IScaAppClientConfiguration configuration, IExtendedLogger logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        public IWebProxy GetClientProxy()
        {
            if (_configuration.ProxyUrl.IsNullOrWhitespace())
            {
                return null;
            }

            _logger.Debug("Using proxy " + _configuration.ProxyUrl);
            return new WebProxy(_configuration.ProxyUrl);
        }
    }

    public static class ScanRiskCalculator
    {
        /// <summary>
        /// The threshold is reached by a vulnerability of that severity or a higher one; no summary
        /// or no threshold never reaches it.
        /// </summary>
        public static bool IsThresholdExceeded(RiskReportSummaryDto summary, string severityThreshold)
        {
            if (summary == null || severityThreshold.IsNullOrWhitespace())
            {
                return false;
            }

            // Trimmed and lower-cased first, so " HIGH " matches high. Each level adds the counts
            // of the levels above it: with 0 high, 2 medium and 5 low, high gives false while
            // medium and low give true.
            return severityThreshold.Trim().ToLowerInvariant() switch
            {
                "high" => summary.HighVulnerabilityCount > 0,
                "medium" => summary.HighVulnerabilityCount + summary.MediumVulnerabilityCount > 0,
                "low" => summary.HighVulnerabilityCount + summary.MediumVulnerabilityCount + summary.LowVulnerabilityCount > 0,
                _ => throw new ArgumentException($"Unknown severity threshold '{severityThreshold}', use Low, Medium or High")
            };
        }
    }

    /// <summary>
    /// Registers the given configuration as the IScaAppClientConfiguration that ScaAppConnection
    /// and ClientProxyService are built from. The exporter gets Autofac's default lifetime, a new
    /// instance per resolution sharing the single connection.
    /// </summary>
    public sealed class ScaAppClientRegistrar : Module
    {
        private readonly IScaAppClientConfiguration _configuration;

        public ScaAppClientRegistrar(IScaAppClientConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterInstance(_configuration).As<IScaAppClientConfiguration>();
            builder.RegisterType<RiskReportExporter>().As<IRiskReportExporter>();
        }
    }
}

namespace ScaAppClient.Exceptions
{
    public sealed class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string message) : base(message)
        {
        }
    }

    public sealed class UnexpectedAuthenticationResponseException : Exception
    {
        public UnexpectedAuthenticationResponseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when the lookup fails with a status other than 404, or when the create after a 404
    /// fails.
    /// </summary>
    public sealed class ProjectCreationException : Exception
    {
        public ProjectCreationException(string message) : base(message)
        {
        }
    }
}
