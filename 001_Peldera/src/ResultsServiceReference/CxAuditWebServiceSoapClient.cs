namespace ResultsServiceReference {
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.1")]
    public class CxAuditWebServiceSoapClient : System.ServiceModel.ClientBase<CxAuditWebServiceSoap>, CxAuditWebServiceSoap {
        /// <remarks/>
        public enum EndpointConfiguration {
            /// <remarks/>
            CxAuditWebServiceSoap,
            /// <remarks/>
            CxAuditWebServiceSoap12,
        }
        /// <remarks/>
        public CxAuditWebServiceSoapClient(EndpointConfiguration endpointConfiguration) : 
                base(CxAuditWebServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), CxAuditWebServiceSoapClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        /// <remarks/>
        public CxAuditWebServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(CxAuditWebServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        /// <remarks/>
        public CxAuditWebServiceSoapClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(CxAuditWebServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        /// <remarks/>
        public CxAuditWebServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.Threading.Tasks.Task<CxWSResponseLoginData> LoginAsync(Credentials applicationCredentials, int lcid) {
            return base.Channel.LoginAsync(applicationCredentials, lcid);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseBasicScanData> SaveScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, AuditResultsCollection resultsCollection, string comment, string version) {
            return base.Channel.SaveScanResultsToProjectAsync(sessionId, projectId, sourceId, resultsCollection, comment, version);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseBasicScanData> AddScanResultsToProjectAsync(string sessionId, long projectId, string sourceId, AuditResultsCollection resultsCollection, string comment) {
            return base.Channel.AddScanResultsToProjectAsync(sessionId, projectId, sourceId, resultsCollection, comment);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseHierarchyGroupNodes> GetAncestryGroupTreeAsync(string sessionID, int pTeamID) {
            return base.Channel.GetAncestryGroupTreeAsync(sessionID, pTeamID);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseCache> GetCacheAsync(string sessionId, long scanId) {
            return base.Channel.GetCacheAsync(sessionId, scanId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseHierarchyGroupNodes> GetHierarchyGroupTreeAsync(string sessionID) {
            return base.Channel.GetHierarchyGroupTreeAsync(sessionID);
        }
        
        public System.Threading.Tasks.Task<CxWSResponsePresetDetails> GetPresetDetailsAsync(string sessionId, long id) {
            return base.Channel.GetPresetDetailsAsync(sessionId, id);
        }
        
        public System.Threading.Tasks.Task<CxWSResponsePresetList> GetPresetListAsync(string SessionID) {
            return base.Channel.GetPresetListAsync(SessionID);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseProjectConfig> GetProjectConfigurationAsync(string sessionID, long projectID) {
            return base.Channel.GetProjectConfigurationAsync(sessionID, projectID);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseFileExtensionsSetList> GetFilesExtensionsAsync(string sessionId) {
            return base.Channel.GetFilesExtensionsAsync(sessionId);
        }
        
        public System.Threading.Tasks.Task<CxWsResponseEngineItemsConfiguration> GetEngineConfigurationAsync(string sessionID, long configurationId) {
            return base.Channel.GetEngineConfigurationAsync(sessionID, configurationId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseProjectsScansList> GetProjectsWithScansAsync(string sessionId) {
            return base.Channel.GetProjectsWithScansAsync(sessionId);
        }
        
        public System.Threading.Tasks.Task<CxQueryCollectionResponse> GetQueryCollectionForLanguageAsync(string sessionId, int projectType, long projectId) {
            return base.Channel.GetQueryCollectionForLanguageAsync(sessionId, projectType, projectId);
        }
        
        public System.Threading.Tasks.Task<CxQueryCollectionResponse> GetQueryCollectionForLanguageByTeamIdAsync(string sessionId, int projectType, int teamId) {
            return base.Channel.GetQueryCollectionForLanguageByTeamIdAsync(sessionId, projectType, teamId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseQueryDescription> GetQueryDescriptionAsync(string sessionId, int cweId) {
            return base.Channel.GetQueryDescriptionAsync(sessionId, cweId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseQueryDescription> GetQueryDescriptionByQueryIdAsync(string sessionId, int queryId) {
            return base.Channel.GetQueryDescriptionByQueryIdAsync(sessionId, queryId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseResultCollection> GetResultsAsync(string sessionId, long scanId) {
            return base.Channel.GetResultsAsync(sessionId, scanId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseResultStateList> GetResultStateListAsync(string sessionID) {
            return base.Channel.GetResultStateListAsync(sessionID);
        }
        
        public System.Threading.Tasks.Task<CXWSResponseResultSummary> GetResultSummaryAsync(string sessionId, long scanId) {
            return base.Channel.GetResultSummaryAsync(sessionId, scanId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponceResultPath> GetPathCommentsHistoryAsync(string sessionId, long scanId, long pathId, ResultLabelTypeEnum labelType) {
            return base.Channel.GetPathCommentsHistoryAsync(sessionId, scanId, pathId, labelType);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseSourceContainer> GetSourceCodeForScanAsync(string sessionID, long scanId) {
            return base.Channel.GetSourceCodeForScanAsync(sessionID, scanId);
        }
        
        public System.Threading.Tasks.Task<CxWSBasicRepsonse> LogoutAsync(string sessionID) {
            return base.Channel.LogoutAsync(sessionID);
        }
        
        public System.Threading.Tasks.Task<CxWSBasicRepsonse> UpdateResultStateAsync(string sessionID, long scanId, long PathId, long projectId, string Remarks, int ResultLabelType, string data) {
            return base.Channel.UpdateResultStateAsync(sessionID, scanId, PathId, projectId, Remarks, ResultLabelType, data);
        }
        
        public System.Threading.Tasks.Task<CxWSBasicRepsonse> UpdateScanCommentAsync(string sessionID, long ScanID, string Comment) {
            return base.Channel.UpdateScanCommentAsync(sessionID, ScanID, Comment);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseSourceID> UploadProjectWithDefaultSettingsAsync(string sessionId, ProjectBasicSettings projectSettings, LocalCodeContainer localCodeContainer) {
            return base.Channel.UploadProjectWithDefaultSettingsAsync(sessionId, projectSettings, localCodeContainer);
        }
        
        public System.Threading.Tasks.Task<CxWSBasicRepsonse> UploadQueriesAsync(string sessionId, CxWSQueryGroup[] queries) {
            return base.Channel.UploadQueriesAsync(sessionId, queries);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseQueriesCategories> GetQueriesCategoriesAsync(string sessionId) {
            return base.Channel.GetQueriesCategoriesAsync(sessionId);
        }
        
        public System.Threading.Tasks.Task<CxQueryCollectionResponse> GetQueryCollectionAsync(string sessionId) {
            return base.Channel.GetQueryCollectionAsync(sessionId);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ImportQueriesResponse> CxAuditWebServiceSoap.ImportQueriesAsync(ImportQueriesRequest request) {
            return base.Channel.ImportQueriesAsync(request);
        }
        
        public System.Threading.Tasks.Task<ImportQueriesResponse> ImportQueriesAsync(string sessionId, byte[] importedFile) {
            ImportQueriesRequest inValue = new ImportQueriesRequest();
            inValue.sessionId = sessionId;
            inValue.importedFile = importedFile;
            return ((CxAuditWebServiceSoap)(this)).ImportQueriesAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseLicenseOfLicenseDTO> GetLicenseDetailsAsync(string sessionId) {
            return base.Channel.GetLicenseDetailsAsync(sessionId);
        }
        
        public System.Threading.Tasks.Task<CxWSResponseKeepAlive> KeepAliveAsync(string sessionId) {
            return base.Channel.KeepAliveAsync(sessionId);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap12)) {
                System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
                System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
                result.Elements.Add(textBindingElement);
                System.ServiceModel.Channels.HttpTransportBindingElement httpBindingElement = new System.ServiceModel.Channels.HttpTransportBindingElement();
                httpBindingElement.AllowCookies = true;
                httpBindingElement.MaxBufferSize = int.MaxValue;
                httpBindingElement.MaxReceivedMessageSize = 2147483647;
                result.Elements.Add(httpBindingElement);
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap)) {
                return new System.ServiceModel.EndpointAddress("http://localhost/CxWebInterface/Audit/CxAuditWebService.asmx");
            }
            if ((endpointConfiguration == EndpointConfiguration.CxAuditWebServiceSoap12)) {
                return new System.ServiceModel.EndpointAddress("http://localhost/CxWebInterface/Audit/CxAuditWebService.asmx");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
    }
}
