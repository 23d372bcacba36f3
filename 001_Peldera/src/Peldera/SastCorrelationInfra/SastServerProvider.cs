/*
 * Fetches exploitable-path findings for a project from a static analysis server over both REST and
 * SOAP. TryGetExploitablePathResultsAsync takes the project id from settings or finds it by name,
 * with an optional team path. It then hands off to GetExploitablePathResultsAsync, which gets a
 * bearer token and a login session, picks the newest recent finished scan and checks its
 * statistics. It then reads that scan's summary and results from the SOAP service and formats the
 * exploitable-path entries as one string. Helpers take a fresh client from the clients provider
 * and authenticate on their own, so no token or session is kept between calls. Exceptions rise to
 * the public entry point, which logs a warning, passes an empty string to the callback and returns
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;
using Newtonsoft.Json.Linq;
using RestSharp;
using ResultsServiceReference;
using CxAuditWebServiceSoap = ResultsServiceReference.CxAuditWebServiceSoap;
using CxWSResponseResultCollection = ResultsServiceReference.CxWSResponseResultCollection;
using CxWSResultSummary = ResultsServiceReference.CxWSResultSummary;
using Parameter = RestSharp.Parameter;
using RestResponse = RestSharp.RestResponse;
using RestResponseCookie = RestSharp.RestResponseCookie;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Keeps only the constructor's fields. All request state is built anew inside each call.
    /// </summary>
    public class SastServerProvider : ISastServerProvider
    {
        /// <summary>
        /// Relative token endpoint that Authenticate posts form-encoded credentials to.
        /// </summary>
        private const string TokenApi = "auth/identity/connect/token";
        private const string TeamsApi = "auth/teams";
        private const string ProjectsApi = "projects";
        /// <summary>
        /// Sent as client_secret in the token request, paired with ClientId as client_id.
        /// </summary>
        private const string ClientSecret = "<client-secret>";
        private const string ClientId = "resource_owner_sast_client";
        private readonly IClientsProvider _clientsProvider;
        /// <summary>
        /// Longest allowed age of a scan's engine finish time for ValidateScanDate to accept it.
        /// </summary>
        private readonly TimeSpan _oldResultThreshold;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// A supplied configuration decides the threshold and the oldResultsThreshold argument is
        /// then ignored. For example, OldResultsThresholdMinutes = 90 gives 1.5 hours. With no
        /// configuration and a default argument, the threshold is 24 hours.
        /// </summary>
        public SastServerProvider(IClientsProvider clientsProvider, IExtendedLogger logger,
            TimeSpan oldResultsThreshold = default, ISastClientConfiguration configuration = null)
        {
            _clientsProvider = clientsProvider;
            if (configuration != null)
            {
                _oldResultThreshold = TimeSpan.FromMinutes(configuration.OldResultsThresholdMinutes);
            }
            else
            {
                _oldResultThreshold = oldResultsThreshold == default
                    ? TimeSpan.FromHours(24)
                    : oldResultsThreshold;
            }
            _logger = logger;
        }

        /// <summary>
        /// Queries the projects endpoint by name, and by team when given. It then picks the first
        /// entry whose "name" exactly equals the requested name, so a team-scoped query still
        /// resolves to the exact project. Errors are logged here and rethrown, so the caller's own
        /// handling still runs.
        /// </summary>
        private async Task<string> TryGetSastProjectIdByNameAndTeamIdAsync(SastServerSettings settings, string sastProjectName,
            string teamId = null)
        {
            Ensure.NotNullOrEmpty(nameof(sastProjectName), sastProjectName);
            try
            {
                var client = _clientsProvider.GetRestApiClient(settings.SastServerUrl, settings.WebProxy);

                var authToken = await Authenticate(client, settings).ConfigureAwait(false);
                var projectsRequest = new RestRequest(ProjectsApi, Method.GET);
                projectsRequest.AddHeader("Authorization", authToken); //Set the authorization parameter
                projectsRequest.AddHeader("Content-Type", "application/json;v=1.0");
                projectsRequest.AddParameter("projectName", sastProjectName); //Set Project name parameter
                // An empty teamId, including the empty string GetTeamIdByName returns on failure,
                // sends no team filter at all.
                if (!string.IsNullOrEmpty(teamId))
                {
                    projectsRequest.AddParameter("teamId", teamId); //Set team id parameter
                }

                var projectsResponse = await client.ExecuteAsync(projectsRequest).ConfigureAwait(false);

                if (!projectsResponse.IsSuccessful)
                {
                    throw new Exception($"Failed getting project Id for projectName {sastProjectName}");
                }

                var projectId = (long)JArray.Parse(projectsResponse.Content).FirstOrDefault(x => x["name"].ToString() == sastProjectName)?["id"];
                return projectId.ToString();
            }
            catch (Exception e)
            {
                _logger.Warning("an error occured during TryGetSastProjectIdByNameAsync, proceeding without results", e,
                    new{sast_scan_url = settings.SastServerUrl, cx_project_id = settings.SastProjectName});
                throw;
            }
        }

        /// <summary>
        /// Splits SastProjectName into team path and project name. For example,
        /// "CxServer\SP\Company\MyProj" becomes "CxServer/SP/Company/MyProj". The greedy group then
        /// takes team "CxServer/SP/Company/" and projectName "MyProj", and the team is normalized
        /// to "/CxServer/SP/Company". "CxServer/MyProj" gives team "/CxServer". A name not starting
        /// with CxServer leaves team empty.
        /// </summary>
        private async Task<string> TryGetSastProjectIdByProjectNameAndTeamNameAsync(SastServerSettings settings)
        {
            var path = settings.SastProjectName;

            path = path.Replace('\\', '/');
            var match = Regex.Match(path, @"(?<team>CxServer\/?(.*\/))?(?<projectName>.*)");
            var projectName = match.Groups["projectName"].Value;
            var team = match.Groups["team"].Value;
            if (!string.IsNullOrEmpty(team))
            {
                team = team.Trim('/');
                // The team always contains "CxServer" here, so it is never empty after trimming
                // and First() has a character to read.
                if (team.First() != '/')
                {
                    team = '/' + team;
                }
                // If this lookup fails, the project search below runs with only the short project
                // name and no team filter.
                var teamId = await GetTeamIdByName(settings, team);

                return await TryGetSastProjectIdByNameAndTeamIdAsync(settings, projectName, teamId);
            }

            // With no team prefix, the whole normalized path is used as the project name.
            return await TryGetSastProjectIdByNameAndTeamIdAsync(settings, path, null);
        }

        /// <summary>
        /// Lists every team and returns the id of the first one whose "fullName" exactly matches,
        /// such as "/CxServer/SP/Company". Unlike the project lookup, failures are swallowed: they
        /// are logged and an empty string is returned.
        /// </summary>
        private async Task<string> GetTeamIdByName(SastServerSettings settings, string teamName)
        {
            try
            {
                var client = _clientsProvider.GetRestApiClient(settings.SastServerUrl, settings.WebProxy);

                var authToken = await Authenticate(client, settings).ConfigureAwait(false);
                var teamsRequest = new RestRequest(TeamsApi, Method.GET);
                teamsRequest.AddHeader("Authorization", authToken); //Set the authorization parameter
                teamsRequest.AddHeader("Content-Type", "application/json");

                var teamsResponse = await client.ExecuteAsync(teamsRequest).ConfigureAwait(false);

                if (!teamsResponse.IsSuccessful)
                {
                    throw new Exception("Failed getting teams");
                }

                var teamId = (long)JArray.Parse(teamsResponse.Content)
                    .FirstOrDefault(x => x["fullName"].ToString() == teamName)?["id"];
                return teamId.ToString();
            }
            catch (Exception e)
            {
                _logger.Warning("an error occured during trying get team id by name", e, new{sast_scan_url = settings.SastServerUrl, cx_team_name = teamName});
                return string.Empty;
            }
        }

        /// <summary>
        /// Public entry point that reports through the callback instead of throwing. On success,
        /// the callback gets the formatted findings and the method returns true. On any failure, it
        /// logs on_pre_scan (true when the id had to be resolved by name), invokes the callback
        /// with an empty string and returns false. The callback may be null.
        /// </summary>
        public async Task<bool> TryGetExploitablePathResultsAsync(SastServerSettings settings, Action<string> results)
        {
            try
            {
                string projectId;
                // Only null triggers the name lookup. Any other value, even empty, is used as the
                // project id.
                if (settings.SastProjectId == null)
                {
                    projectId = await TryGetSastProjectIdByProjectNameAndTeamNameAsync(settings);
                }
                else
                {
                    projectId = settings.SastProjectId;
                }
                var result = await GetExploitablePathResultsAsync(settings, projectId).ConfigureAwait(false);

                results?.Invoke(result);
                return true;
            }
            catch (Exception e)
            {
                _logger.Warning("an error occured during GetExploitablePathResultsAsync, proceeding without results", e,
                    new{sast_scan_url = settings.SastServerUrl, on_pre_scan = settings.SastProjectId == null});
                results?.Invoke(string.Empty);
                return false;
            }
        }

        /// <summary>
        /// Order matters: token, session, scan id, then the engine call. Every failure, including
        /// finding no usable scan, is wrapped in a new exception with the original as its inner
        /// exception.
        /// </summary>
        public async Task<string> GetExploitablePathResultsAsync(SastServerSettings settings, string projectId)
        {
            try
            {
                var client = _clientsProvider.GetRestApiClient(settings.SastServerUrl, settings.WebProxy);

                var authToken = await Authenticate(client, settings).ConfigureAwait(false);
                // The REST calls use the bearer token, while the SOAP calls take this session
                // value as their session argument.
                var session = await GetSession(client, settings).ConfigureAwait(false);

                var scanId = await ValidateResultExistence(client, authToken, projectId).ConfigureAwait(false);
                // -1 means the chosen scan's statistics report an infoSeverity count of zero.
                if (scanId != -1)
                {
                    return await GetResultsFromEngine(settings, authToken, session, scanId).ConfigureAwait(false);
                }
                throw new Exception($"no valid scan with results found in SastServer for projectId {projectId}");
            }
            catch (Exception e)
            {
                throw new Exception("an error occured during GetExploitablePathResultsAsync",e);
            }
        }

        /// <summary>
        /// Starts the summary and full-results SOAP requests before awaiting either one, so they
        /// run together. The full results are awaited only if the summary has an "Exploitable_Path"
        /// group with a count above zero. Otherwise it throws.
        /// </summary>
        private async Task<string> GetResultsFromEngine(SastServerSettings settings, string authToken, string session, int scanId)
        {
            var resultsClient = _clientsProvider.GetWcfClient(settings.SastServerUrl, settings.WebProxy);
            Task<CXWSResponseResultSummary> resultSummaryTask;
            Task<CxWSResponseResultCollection> resultsTask;
            // For the concrete SOAP client with a live channel, the bearer token is added as an
            // HTTP Authorization header through an OperationContextScope. Both calls start inside
            // the using block because OperationContext.Current applies only within that scope.
            // Other client instances are called without the header.
            if (resultsClient is CxAuditWebServiceSoapClient client && client.InnerChannel != null)
            {
                using (new OperationContextScope(client.InnerChannel))
                {

                    var requestMessageProperty = new HttpRequestMessageProperty();
                    requestMessageProperty.Headers["Authorization"] = authToken;
                    OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] =
                        requestMessageProperty;

                    resultSummaryTask = resultsClient.GetResultSummaryAsync(session, scanId);
                    resultsTask = resultsClient.GetResultsAsync(session, scanId);
                }
            }
            else
            {
                resultSummaryTask = resultsClient.GetResultSummaryAsync(session, scanId);
                resultsTask = resultsClient.GetResultsAsync(session, scanId);
            }
            var resultSummary = await resultSummaryTask.ConfigureAwait(false);
            // Contains is a case-sensitive substring test, so any group name containing
            // "Exploitable_Path" counts.
            if (resultSummary.SummaryList.Where(summary => summary.QueryGroupName.Contains("Exploitable_Path")).Any(exploitable => exploitable.Count > 0))
            {
                var results = await resultsTask.ConfigureAwait(false);
                // A false success flag or a null collection both stop here with an exception.
                if (!results.IsSuccesfull || results.ResultCollection == null)
                {
                    throw new Exception($"en error occured reading results from the engine");
                }
                
                // Applies the same substring filter to individual results. Each match is converted
                // through SastQueryResults.FromAuditResults, and PrepareString turns the list into
                // one text.
                var queryResults = results.ResultCollection?.Results
                    .EmptyIfNull()
                    .Where(q => q.QueryGroupName.Contains("Exploitable_Path"))
                    .Select(SastQueryResults.FromAuditResults).ToList();

                return SastQueryResults.PrepareString(queryResults);
            }
            throw new Exception($"no Exploitable Path query results in scan id {scanId}");
        }

        /// <summary>
        /// Takes the scan chosen by ValidateScanDate and reads its resultsStatistics. It returns
        /// the scan id when infoSeverity is above zero, otherwise -1. A failed HTTP response
        /// throws.
        /// </summary>
        private async Task<int> ValidateResultExistence(RestClient client, string authToken, string projectId)
        {

            var scanId = await ValidateScanDate(client, authToken, projectId).ConfigureAwait(false);
            var statRequest = new RestRequest($"sast/scans/{scanId}/resultsStatistics", Method.GET);
            statRequest.AddHeader("Authorization", authToken);

            var statResponse = await client.ExecuteAsync(statRequest).ConfigureAwait(false);
            if (!statResponse.IsSuccessful)
            {
                throw new Exception($"Failed getting results stats for projectId {projectId}");
            }

            var statResults = JObject.Parse(statResponse.Content);
            return ((int)statResults["infoSeverity"] > 0) ? scanId : -1;
        }

        /// <summary>
        /// Asks for the project's finished scans and keeps those that have an engine finish time no
        /// older than the threshold, newest first. With a 24-hour threshold, scans finished 30h and
        /// 2h ago yield the 2h one. If both are over 24h, it throws. An age exactly equal to the
        /// threshold is accepted because of &lt;= 0.
        /// </summary>
        private async Task<int> ValidateScanDate(RestClient client, string authToken, string projectId)
        {
            var scanRequest = new RestRequest("sast/scans", Method.GET);
            scanRequest.AddOrUpdateParameter("scanStatus", "Finished");
            scanRequest.AddOrUpdateParameter("projectId", projectId);
            scanRequest.AddHeader("Authorization", authToken);

            // The generic ExecuteAsync deserializes the JSON array into SastServerScanDto objects,
            // which are read through Data below.
            var scanResponse = await client.ExecuteAsync<List<SastServerScanDto>>(scanRequest).ConfigureAwait(false);
            if (!scanResponse.IsSuccessful)
            {
                throw new Exception($"Failed getting scan for projectId {projectId}");
            }

            var validScan = scanResponse.Data
                .Where(s => s.DateAndTime.EngineFinishedOn != null)
                .Where(s => TimeSpan.Compare(DateTime.Now - s.DateAndTime.EngineFinishedOn.Value, _oldResultThreshold) <= 0)
                .OrderByDescending(x => x.DateAndTime.EngineFinishedOn)
                .FirstOrDefault();

            if (validScan == null)
            {
                throw new Exception($"the results for  project {projectId} do not exists or are too old");
            }

            return validScan.Id;
        }

        /// <summary>
        /// Logs in with the username, AuthenticationDetails.Value and providerId 1. The session
        /// value comes from the "idsrv.session" cookie, or from the raw Set-Cookie header when the
        /// cookie collection lacks it. If neither yields a value, it throws.
        /// </summary>
        private async Task<string> GetSession(RestClient client, SastServerSettings settings)
        {
            var loginRequest = new RestRequest("auth/identity/login", Method.POST);
            loginRequest.AddJsonBody(new
            {
                userName = settings.Username,
                password = settings.AuthenticationDetails.Value,
                providerId = 1
            });

            var loginResponse = await client.ExecuteAsync(loginRequest).ConfigureAwait(false);
            if (!loginResponse.IsSuccessful)
            {
                throw new Exception("Failed creating session in SastServer");
            }

            var sessionCookie = loginResponse.Cookies.FirstOrDefault(c => c.Name == "idsrv.session");
            var session = sessionCookie?.Value ?? TryToGetFromHeader(loginResponse);
            if (session == null)
            {
                throw new Exception("Server reached , but failed to create an active session");
            }

            return session;
        }

        /// <summary>
        /// Reads only the first Set-Cookie header, splits it on "; " and strips the prefix. For
        /// example, "idsrv.session=abc; path=/" gives "abc". It returns null when the header or the
        /// attribute is missing.
        /// </summary>
        private string TryToGetFromHeader(IRestResponse loginResponse)
        {
            var header = loginResponse.Headers?.ToList().Where(h => h.Name == "Set-Cookie")
                .FirstOrDefault();
            return header?.Value?.ToString()?.Split("; ")
                    .Where(x => x.StartsWith("idsrv.session="))
                    .FirstOrDefault()?.Replace("idsrv.session=", "");
        }

        /// <summary>
        /// Requests a token with grant_type taken from AuthenticationDetails.Type, or "password"
        /// when that is null. The secret is added, under the name "password", only when that grant
        /// type is "password". It returns "Bearer " plus access_token, ready for an Authorization
        /// header.
        /// </summary>
        private async Task<string> Authenticate(RestClient client, SastServerSettings settings)
        {
            var authRequest = new RestRequest(TokenApi, Method.POST);
            authRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");

            var grantType = settings.AuthenticationDetails.Type ?? "password";
            authRequest.AddParameter("grant_type", grantType, ParameterType.GetOrPost);
            authRequest.AddParameter("username", settings.Username, ParameterType.GetOrPost);
            if (grantType == "password")
            {
                authRequest.AddParameter("password", settings.AuthenticationDetails.Value, ParameterType.GetOrPost);
            }
            authRequest.AddParameter("scope", "sast_api", ParameterType.GetOrPost);
            authRequest.AddParameter("client_id", ClientId, ParameterType.GetOrPost);
            authRequest.AddParameter("client_secret", ClientSecret, ParameterType.GetOrPost);
            authRequest.AddParameter("acr_values", "", ParameterType.GetOrPost);
            authRequest.AddParameter("refresh_token", "", ParameterType.GetOrPost);

            var authResponse = await client.ExecuteAsync(authRequest).ConfigureAwait(false);

            if (!authResponse.IsSuccessful)
            {
                // The message carries the transport error message and the response body, and the
                // transport exception becomes the inner exception.
                throw new Exception($"Failed authenticating with SastServer \n" +
                                    $"Response error message: {authResponse.ErrorMessage} \n" +
                                    $"Response content: {authResponse.Content}", authResponse.ErrorException);
            }

            var responseContent = JObject.Parse(authResponse.Content);
            return $"Bearer {responseContent["access_token"]}";
        }
    }
}
