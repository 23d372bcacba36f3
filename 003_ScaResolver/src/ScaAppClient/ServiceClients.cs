/*
 * Holds the sign-in credentials, the data objects the cloud service's JSON is read into or written
 * from, and the report exporter. RiskReportExporter builds one GET reports/{scanId} request per
 * report type and format. It sends each through the shared ScaAppConnection, so it carries the
 * access token, and writes each successful answer's raw bytes to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using RestSharp;
using ScaResolver.Utils;

namespace ScaAppClient.ServiceClients.AccessControl
{
    /// <summary>
    /// The SSO constructor leaves Username and Password null, and the password one leaves
    /// SsoProviderName null; AuthenticateAsync picks the grant from SsoProviderName alone.
    /// </summary>
    public sealed class AccessControlCredentials
    {
        public AccessControlCredentials(string ssoProviderName, string account)
        {
            SsoProviderName = ssoProviderName;
            Account = account;
        }

        public AccessControlCredentials(string username, string password, string account)
        {
            Username = username;
            Password = password;
            Account = account;
        }

        public string SsoProviderName { get; }
        public string Username { get; }
        public string Password { get; }
        public string Account { get; }
    }
}

namespace ScaAppClient.ServiceClients.RiskReport.DTO
{
    /// <summary>
    /// The three vulnerability counts are what ScanRiskCalculator adds up against the threshold.
    /// </summary>
    public sealed class RiskReportSummaryDto
    {
        public int TotalPackages { get; set; }
        public int DirectPackages { get; set; }
        public int HighVulnerabilityCount { get; set; }
        public int MediumVulnerabilityCount { get; set; }
        public int LowVulnerabilityCount { get; set; }
    }

    public sealed class RiskReportWarningDto
    {
        public string WarningCode { get; set; }
        public List<string> AffectedFiles { get; set; }
    }
}

namespace ScaAppClient.ServiceClients.PolicyManagement.DTO
{
    public sealed class PolicyDto
    {
        public string Name { get; set; }
        public bool IsViolated { get; set; }
        public PolicyActionsDto Actions { get; set; }
        /// <summary>
        /// Starts as an empty list, so a policy read without rules still has a non-null Rules.
        /// </summary>
        public List<PolicyRuleDto> Rules { get; set; } = new();
    }

    public sealed class PolicyActionsDto
    {
        public bool BreakBuild { get; set; }
    }

    public sealed class PolicyRuleDto
    {
        public string Name { get; set; }
        public bool IsViolated { get; set; }
    }
}

namespace ScaAppClient.ServiceClients.Settings.DTO
{
    public sealed class ProjectBasicSettings
    {
        public bool EnableExploitablePath { get; set; }
    }
}

namespace ScaAppClient.ServiceClients.ReportExporter
{
    public interface IRiskReportExporter
    {
        Task DownloadReports(Guid scanId, string projectName, string reportPath, string reportType,
            string reportContent, string reportExtension);
    }

    /// <summary>
    /// Downloads each requested report type in each requested format (json when none is given) to
    /// the report path, as "project_type.format". Nothing is downloaded without a path and a type.
    /// </summary>
    public sealed class RiskReportExporter : IRiskReportExporter
    {
        private readonly ScaAppConnection _connection;
        private readonly IExtendedLogger _logger;

        public RiskReportExporter(ScaAppConnection connection, IExtendedLogger logger)
        {
            _connection = connection;
            _logger = logger;
        }

        public async Task DownloadReports(Guid scanId, string projectName, string reportPath, string reportType,
            string reportContent, string reportExtension)
        {
            if (reportPath.IsNullOrWhitespace() || reportType.IsNullOrWhitespace())
            {
                return;
            }

            // Commas and spaces both separate, and empty entries are dropped, so "Pdf, JSON"
            // yields Pdf and JSON with no empty item between them.
            var separators = new[] { ',', ' ' };
            var formats = reportExtension.IsNullOrWhitespace()
                ? new[] { "json" }
                : reportExtension.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            Directory.CreateDirectory(reportPath);

            // With types "Summary,Details", no extension and project "my/app", this sends two
            // requests and writes my_app_Summary.json and my_app_Details.json. A type or format
            // listed twice is fetched again and its file written over.
            foreach (var type in reportType.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var format in formats)
                {
                    var request = new RestRequest($"reports/{scanId}", Method.GET)
                        .AddQueryParameter("type", type)
                        .AddQueryParameter("format", format);
                    if (!reportContent.IsNullOrWhitespace())
                    {
                        request.AddQueryParameter("content", reportContent);
                    }

                    var response = await _connection.ExecuteAsync(request);
                    // A failed answer, or no answer at all, is logged and skipped, so the
                    // remaining types and formats are still tried.
                    if (!response.IsSuccessful)
                    {
                        _logger.Warning($"Report {type} ({format}) could not be downloaded: {ScaAppConnection.Describe(response)}");
                        continue;
                    }

                    // The format keeps its case in the query but is lower-cased for the file
                    // extension: Pdf is requested as Pdf and saved as .pdf. The project name is
                    // sanitized, so a '/' in it becomes '_'.
                    var file = Path.Combine(reportPath, $"{Sanitizers.SanitizeFileName(projectName)}_{type}.{format.ToLowerInvariant()}");
                    await File.WriteAllBytesAsync(file, response.RawBytes);
                    _logger.Info("Report saved to " + file);
                }
            }
        }
    }
}
