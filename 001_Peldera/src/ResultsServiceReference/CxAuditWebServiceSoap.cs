/*
 * The SOAP contract of the audit web service that CxAuditWebServiceSoapClient calls, with the data
 * types of its messages. SastServerProvider reads the result summary and the results, so those
 * types carry members; the types of the other operations are named by the client only and stay
 * bare.
 */
namespace ResultsServiceReference {
    /// <summary>
    /// ConfigurationName is the name a WCF endpoint in configuration uses to bind to this contract.
    /// XmlSerializerFormat sends request, reply and fault bodies through XmlSerializer instead of
    /// DataContractSerializer, so the XmlType attributes and property names on the classes below
    /// decide the names on the wire.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="ResultsServiceReference.CxAuditWebServiceSoap")]
    [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
    public interface CxAuditWebServiceSoap {
        /// <summary>
        /// Each Action is the SOAP action header sent with that request, and ReplyAction "*"
        /// accepts a reply whatever action it carries; LoginAsync is the one operation whose
        /// arguments hold no session string.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Login", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseLoginData> LoginAsync(Credentials applicationCredentials, int lcid);

        /// <summary>
        /// Parameter names become element names inside the wrapped request body. Renaming one, or
        /// changing the case of sessionId against sessionID as the operations here differ,
        /// therefore changes the message the service receives.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveScanResultsToProject", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseBasicScanData> SaveScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, AuditResultsCollection resultsCollection, string comment, string version);

        /// <summary>
        /// Takes the same arguments as SaveScanResultsToProjectAsync except the trailing version
        /// string, and replies with the same type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AddScanResultsToProject", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseBasicScanData> AddScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, AuditResultsCollection resultsCollection, string comment);

        /// <summary>
        /// Takes a team id besides the session, while GetHierarchyGroupTreeAsync takes only the
        /// session; both reply with CxWSResponseHierarchyGroupNodes.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAncestryGroupTree", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseHierarchyGroupNodes> GetAncestryGroupTreeAsync(string sessionID, int pTeamID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCache", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseCache> GetCacheAsync(string sessionId, long scanId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetHierarchyGroupTree", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseHierarchyGroupNodes> GetHierarchyGroupTreeAsync(string sessionID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPresetDetails", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponsePresetDetails> GetPresetDetailsAsync(string sessionId, long id);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPresetList", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponsePresetList> GetPresetListAsync(string SessionID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProjectConfiguration", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseProjectConfig> GetProjectConfigurationAsync(string sessionID, long projectID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetFilesExtensions", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseFileExtensionsSetList> GetFilesExtensionsAsync(string sessionId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetEngineConfiguration", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWsResponseEngineItemsConfiguration> GetEngineConfigurationAsync(string sessionID, long configurationId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetProjectsWithScans", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseProjectsScansList> GetProjectsWithScansAsync(string sessionId);

        /// <summary>
        /// Selects by an int project type and a long project id; the ByTeamId variant below swaps
        /// the project id for an int team id.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetQueryCollectionForLanguage", ReplyAction="*")]
        System.Threading.Tasks.Task<CxQueryCollectionResponse> GetQueryCollectionForLanguageAsync(string sessionId, int projectType, long projectId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetQueryCollectionForLanguageByTeamId", ReplyAction="*")]
        System.Threading.Tasks.Task<CxQueryCollectionResponse> GetQueryCollectionForLanguageByTeamIdAsync(string sessionId, int projectType, int teamId);

        /// <summary>
        /// Looks a description up by CWE id, while GetQueryDescriptionByQueryIdAsync looks it up by
        /// query id; both use the same reply type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetQueryDescription", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseQueryDescription> GetQueryDescriptionAsync(string sessionId, int cweId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetQueryDescriptionByQueryId", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseQueryDescription> GetQueryDescriptionByQueryIdAsync(string sessionId, int queryId);

        /// <summary>
        /// The results arrive two levels deep, in ResultCollection.Results, and either level is
        /// null when its element is missing from the reply.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetResults", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseResultCollection> GetResultsAsync(string sessionId, long scanId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetResultStateList", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseResultStateList> GetResultStateListAsync(string sessionID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetResultSummary", ReplyAction="*")]
        System.Threading.Tasks.Task<CXWSResponseResultSummary> GetResultSummaryAsync(string sessionId, long scanId);

        /// <summary>
        /// The label type goes as ResultLabelTypeEnum here, but UpdateResultStateAsync takes it as
        /// a plain int.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPathCommentsHistory", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponceResultPath> GetPathCommentsHistoryAsync(string sessionId, long scanId, long pathId, ResultLabelTypeEnum labelType);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSourceCodeForScan", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseSourceContainer> GetSourceCodeForScanAsync(string sessionID, long scanId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Logout", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSBasicRepsonse> LogoutAsync(string sessionID);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateResultState", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSBasicRepsonse> UpdateResultStateAsync(string sessionID, long scanId, long PathId, long projectId, string Remarks, int ResultLabelType, string data);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateScanComment", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSBasicRepsonse> UpdateScanCommentAsync(string sessionID, long ScanID, string Comment);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UploadProjectWithDefaultSettings", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseSourceID> UploadProjectWithDefaultSettingsAsync(string sessionId, ProjectBasicSettings projectSettings, LocalCodeContainer localCodeContainer);

        /// <summary>
        /// CxWSQueryGroup has no members here, so each group in the array serializes as an empty
        /// element.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UploadQueries", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSBasicRepsonse> UploadQueriesAsync(string sessionId, CxWSQueryGroup[] queries);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetQueriesCategories", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseQueriesCategories> GetQueriesCategoriesAsync(string sessionId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetQueryCollection", ReplyAction="*")]
        System.Threading.Tasks.Task<CxQueryCollectionResponse> GetQueryCollectionAsync(string sessionId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetLicenseDetails", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseLicenseOfLicenseDTO> GetLicenseDetailsAsync(string sessionId);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/KeepAlive", ReplyAction="*")]
        System.Threading.Tasks.Task<CxWSResponseKeepAlive> KeepAliveAsync(string sessionId);

        /// <summary>
        /// This is the one operation that uses message contract classes: the request object's
        /// fields form the body instead of separate parameters.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImportQueries", ReplyAction="*")]
        System.Threading.Tasks.Task<ImportQueriesResponse> ImportQueriesAsync(ImportQueriesRequest request);
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CxWSBasicRepsonse {
        /// <summary>
        /// XmlSerializer matches property names to element names exactly, so IsSuccesfull and
        /// ErrorMessage must keep these spellings. The summary and result-collection responses
        /// derive from this class and inherit both properties.
        /// </summary>
        public bool IsSuccesfull { get; set; }
        public string ErrorMessage { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CXWSResponseResultSummary : CxWSBasicRepsonse {
        /// <summary>
        /// One entry per query group; the property stays null, not an empty array, when the reply
        /// has no SummaryList element.
        /// </summary>
        public CxWSResultSummary[] SummaryList { get; set; }
    }

    /// <remarks>The number of results of one query group in a scan.</remarks>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CxWSResultSummary {
        public string QueryGroupName { get; set; }
        /// <summary>
        /// An int, so a missing Count element reads as 0.
        /// </summary>
        public int Count { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CxWSResponseResultCollection : CxWSBasicRepsonse {
        /// <summary>
        /// Holds only the wrapper object; the result array itself sits one level further down, in
        /// CxWSResultCollection.Results.
        /// </summary>
        public CxWSResultCollection ResultCollection { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CxWSResultCollection {
        /// <summary>
        /// One element per result of the scan; the array is null when the reply leaves the element
        /// out.
        /// </summary>
        public CxWSSingleResultData[] Results { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CxWSSingleResultData {
        public string QueryName { get; set; }
        public string QueryGroupName { get; set; }
        /// <summary>
        /// Kept as a string, so any severity text the service sends deserializes without a matching
        /// enum member.
        /// </summary>
        public string Severity { get; set; }
        public string SourceFile { get; set; }
        /// <summary>
        /// SourceLine and DestLine are plain ints, so an absent element reads as 0 rather than as
        /// missing; each file and line pair describes one end of the result.
        /// </summary>
        public int SourceLine { get; set; }
        public string DestFile { get; set; }
        public int DestLine { get; set; }
    }

    /// <summary>
    /// An enum serializes as its member name, so None is the only label value this contract can
    /// send.
    /// </summary>
    public enum ResultLabelTypeEnum { None }

    public partial class CxWSQueryGroup { }

    [System.ServiceModel.MessageContractAttribute(WrapperName="ImportQueries", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class ImportQueriesRequest {
        /// <summary>
        /// Order fixes the body's element order: sessionId first, then importedFile.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public string sessionId;
        /// <summary>
        /// XmlSerializer writes a byte array as base64 text in the message body.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        public byte[] importedFile;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="ImportQueriesResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class ImportQueriesResponse { }

    public partial class AuditResultsCollection { }

    public partial class Credentials { }

    public partial class CxAuditWebService { }

    public partial class CxQueryCollectionResponse { }

    public partial class CxWSResponceResultPath { }

    public partial class CxWSResponseBasicScanData { }

    public partial class CxWSResponseCache { }

    public partial class CxWSResponseFileExtensionsSetList { }

    public partial class CxWSResponseHierarchyGroupNodes { }

    public partial class CxWSResponseKeepAlive { }

    public partial class CxWSResponseLicenseOfLicenseDTO { }

    public partial class CxWSResponseLoginData { }

    public partial class CxWSResponsePresetDetails { }

    public partial class CxWSResponsePresetList { }

    public partial class CxWSResponseProjectConfig { }

    public partial class CxWSResponseProjectsScansList { }

    public partial class CxWSResponseQueriesCategories { }

    public partial class CxWSResponseQueryDescription { }

    public partial class CxWSResponseResultStateList { }

    public partial class CxWSResponseSourceContainer { }

    public partial class CxWSResponseSourceID { }

    public partial class CxWebInterface { }

    public partial class CxWsResponseEngineItemsConfiguration { }

    public partial class LocalCodeContainer { }

    public partial class ProjectBasicSettings { }
}
