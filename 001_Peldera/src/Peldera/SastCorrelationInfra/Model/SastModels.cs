/*
 * Data passed between the SAST components. The settings types are immutable and filled through
 * constructors, while the response and result DTOs have public setters. SastServerSettings groups
 * everything needed to reach one server project, and SastProxyScanRequest wraps it. Audit-service
 * findings are copied into SastQueryResults, and a list of them becomes one JSON text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace Peldera.SastCorrelationInfra.Model
{
    /// <summary>
    /// Members have implicit values 0 to 11 in declaration order, so inserting one in the middle
    /// renumbers every member after it.
    /// </summary>
    public enum SastSupportedLanguages
    {
        CSharp,
        Java,
        JavaScript,
        TypeScript,
        Python,
        Ruby,
        Php,
        Go,
        Kotlin,
        Scala,
        Cpp,
        Swift
    }

    public class SastServerAuthenticationDetails
    {
        public SastServerAuthenticationDetails(string type, string value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// The token grant type, such as "password".
        /// </summary>
        public string Type { get; }

        public string Value { get; }
    }

    public class SastServerSettings
    {
        /// <summary>
        /// Stores the arguments as given, with no checks, so null values stay null.
        /// </summary>
        public SastServerSettings(string sastServerUrl, string username, SastServerAuthenticationDetails authenticationDetails,
            string sourceFolder, string sastProjectId, string sastProjectName, IWebProxy webProxy)
        {
            SastServerUrl = sastServerUrl;
            Username = username;
            AuthenticationDetails = authenticationDetails;
            SourceFolder = sourceFolder;
            SastProjectId = sastProjectId;
            SastProjectName = sastProjectName;
            WebProxy = webProxy;
        }

        public string SastServerUrl { get; }
        public string Username { get; }
        public SastServerAuthenticationDetails AuthenticationDetails { get; }
        public string SourceFolder { get; }
        public string SastProjectId { get; }
        public string SastProjectName { get; }
        public IWebProxy WebProxy { get; }
    }

    public class SastProxyScanRequest
    {
        public SastProxyScanRequest(SastServerSettings sastSettings)
        {
            SastSettings = sastSettings;
        }

        public SastServerSettings SastSettings { get; }
    }

    /// <summary>
    /// Links, relative to the proxy host, returned when a scan starts.
    /// </summary>
    public class SastStartScanResponse
    {
        /// <summary>
        /// These are joined with ISastClientConfiguration.SastProxyHost to form absolute URLs.
        /// </summary>
        public string StatusLink { get; set; }
        public string ResultsStringLink { get; set; }
    }

    public enum SastStatusRespones
    {
        Running,
        Done,
        Failed
    }

    public class SastStatusResponseDdo
    {
        /// <summary>
        /// A new instance holds Running, the enum's zero value, until Status is set.
        /// </summary>
        public SastStatusRespones Status { get; set; }
    }

    public class SastResultsDto
    {
        /// <summary>
        /// Base64 of the gzip-compressed results text.
        /// </summary>
        public string SastRawResults { get; set; }
    }

    public class SastServerScanDto
    {
        /// <summary>
        /// DateAndTime may be null, and so may its EngineFinishedOn.
        /// </summary>
        public int Id { get; set; }
        public SastScanDateAndTime DateAndTime { get; set; }
    }

    public class SastScanDateAndTime
    {
        /// <summary>
        /// Nullable, so a scan without a finish time holds null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? EngineFinishedOn { get; set; }
    }

    /// <summary>
    /// One exploitable-path finding as read from the audit service.
    /// </summary>
    public class SastQueryResults
    {
        public string QueryName { get; set; }
        public string QueryGroupName { get; set; }
        public string Severity { get; set; }
        public string SourceFile { get; set; }
        public int SourceLine { get; set; }
        public string DestFile { get; set; }
        public int DestLine { get; set; }

        /// <summary>
        /// Copies seven values field by field. A null result throws NullReferenceException.
        /// </summary>
        public static SastQueryResults FromAuditResults(ResultsServiceReference.CxWSSingleResultData result) =>
            new SastQueryResults
            {
                QueryName = result.QueryName,
                QueryGroupName = result.QueryGroupName,
                Severity = result.Severity,
                SourceFile = result.SourceFile,
                SourceLine = result.SourceLine,
                DestFile = result.DestFile,
                DestLine = result.DestLine
            };

        /// <summary>
        /// The findings as one JSON array text.
        /// </summary>
        public static string PrepareString(List<SastQueryResults> results) => JsonConvert.SerializeObject(results);
    }
}
