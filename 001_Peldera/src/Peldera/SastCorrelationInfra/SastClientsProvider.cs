/*
 * Builds the two clients used to reach the audit server from one base URL and an optional proxy.
 * One is a RestSharp client rooted at the REST API path. The other is a SOAP client on a
 * BasicHttpBinding whose send and receive timeouts come from the injected configuration, read each
 * time GetWcfClient runs.
 */
using System;
using System.ServiceModel;
using System.Xml;
using Peldera.SastCorrelationInfra.Interfaces;
using RestSharp;

namespace Peldera.SastCorrelationInfra
{
    public class SastClientsProvider : IClientsProvider
    {
        private readonly ISastClientConfiguration _sastClientConfiguration;

        public SastClientsProvider(ISastClientConfiguration sastClientConfiguration)
        {
            _sastClientConfiguration = sastClientConfiguration;
        }

        /// <summary>
        /// Appends the REST API path directly to baseUrl, so a baseUrl ending in a slash yields a
        /// double slash in the base address.
        /// </summary>
        public RestClient GetRestApiClient(string baseUrl, System.Net.IWebProxy webProxy)
        {
            return new RestClient($"{baseUrl}/cxrestapi/")
            {
                Proxy = webProxy
            };
        }

        public ResultsServiceReference.CxAuditWebServiceSoap GetWcfClient(string baseUrl, System.Net.IWebProxy webProxy)
        {
            // Configured timeouts are in minutes: EngineResultsReceiveTimeOut of 30 gives a
            // 30-minute receive timeout. Message size and the array and string quotas are raised
            // to int.MaxValue so large result sets fit, while nesting depth stays at 32. With a
            // proxy given, its address for baseUrl is used and the system default proxy is turned
            // off; with null, the default proxy is used.
            var basicHttpBinding = new BasicHttpBinding
            {
                Name = "httpBinding",
                CloseTimeout = TimeSpan.FromMinutes(5),
                OpenTimeout = TimeSpan.FromMinutes(5),
                ReceiveTimeout = TimeSpan.FromMinutes(_sastClientConfiguration.EngineResultsReceiveTimeOut),
                SendTimeout = TimeSpan.FromMinutes(_sastClientConfiguration.EngineResultsSendTimeOut),
                MaxReceivedMessageSize = int.MaxValue,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxArrayLength = int.MaxValue,
                    MaxDepth = 32,
                    MaxStringContentLength = int.MaxValue
                },
                ProxyAddress = webProxy?.GetProxy(new Uri(baseUrl)),
                UseDefaultWebProxy = webProxy == null
            };

            // An https address needs Transport security, because a BasicHttpBinding left in its
            // default mode accepts only http addresses. Both branches use the same endpoint path.
            if (baseUrl.StartsWith("https://"))
            {
                basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
                return new ResultsServiceReference.CxAuditWebServiceSoapClient(basicHttpBinding, new EndpointAddress(baseUrl + "/CxWebInterface/Audit/CxAuditWebService.asmx"));
            }

            return new ResultsServiceReference.CxAuditWebServiceSoapClient(basicHttpBinding, new EndpointAddress(baseUrl + "/CxWebInterface/Audit/CxAuditWebService.asmx"));
        }
    }
}
