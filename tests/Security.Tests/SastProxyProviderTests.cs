/*
 * Tests the proxy-engine SAST client against an in-process SAST service, using real clients and a
 * test configuration. CreateProvider wires one configuration into the server provider, the proxy
 * client and the proxy provider. It points the proxy at the fixture unless another host is given,
 * and leaves out the languages passed as unsupported. Tests lay out files in a per-test folder
 * that Dispose deletes, then check the fixture's store for engine scans and published results. The
 * server route runs through SastServerSettings, both against a port with no listener and against
 * the fixture itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Peldera.Logging.Logger;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The proxy-engine route, through the real proxy client, against the SAST replacement from stubs/.
    /// </summary>
    public class SastProxyProviderTests : IDisposable, IClassFixture<SastServiceFixture>
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly SastServiceFixture _sast;

        public SastProxyProviderTests(SastServiceFixture sast)
        {
            _sast = sast;
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// The unsupported languages become the configuration's language array. For example,
        /// passing JavaScript keeps site.js out of the upload.
        /// </summary>
        private ISastProxyProvider CreateProvider(string proxyHost = null, params SastSupportedLanguages[] unsupported)
        {
            var configuration = new TestSastConfiguration { Unsupported = unsupported, SastProxyHost = proxyHost ?? _sast.Url };
            var logger = LogManager.GetLogger(typeof(SastProxyProviderTests));
            var server = new SastServerProvider(new SastClientsProvider(configuration), logger, default, configuration);
            return new SastProxyProvider(new SastProxyClient(configuration, logger), server, configuration);
        }

        private void Write(string relativePath, string text = "x")
        {
            var path = Path.Combine(_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        [Fact]
        public async Task Folder_scan_zips_only_files_of_scanned_languages()
        {
            Write("app/main.rb");
            Write("lib/Tool.cs");
            Write("web/site.js");
            Write("README.txt");

            var scanId = Guid.NewGuid();
            // With JavaScript excluded, only the .rb and .cs files qualify, and README.txt matches
            // no language.
            var result = await CreateProvider(null, SastSupportedLanguages.JavaScript).RunSastProxyScanAsync(_folder, CancellationToken.None, scanId);

            var scan = _sast.Store.EngineScans[scanId];
            // Entry names are forward-slash paths relative to the scanned folder.
            Assert.Equal(new[] { "app/main.rb", "lib/Tool.cs" }, scan.Files.OrderBy(n => n));
            Assert.Equal(new[] { SastSupportedLanguages.CSharp, SastSupportedLanguages.Ruby },
                JsonConvert.DeserializeObject<SastSupportedLanguages[]>(scan.Languages).OrderBy(l => l));
            // The provider returns exactly the results the service stores for this scan id.
            Assert.Equal(scan.Results, result);
            Assert.Contains("lib/Tool.cs", result);
        }

        [Fact]
        public async Task Folder_without_supported_languages_is_refused_by_both_scans()
        {
            Write("notes.txt");

            // The folder scan reports a missing language as an ArgumentException, while the
            // package scan throws its own exception type.
            var scan = await Assert.ThrowsAsync<ArgumentException>(() =>
                CreateProvider().RunSastProxyScanAsync(_folder, CancellationToken.None));
            Assert.Equal("path contains no currently supported languages", scan.Message);
            await Assert.ThrowsAsync<NoSupportedLanguagesException>(() =>
                CreateProvider().CreateSastProxyPackageScanAsync(_folder, "empty-pkg", CancellationToken.None));
            // The package scan fails before anything reaches the service under that package id.
            Assert.DoesNotContain(_sast.Store.EngineScans.Values, s => s.PackageId == "empty-pkg");
        }

        [Fact]
        public async Task Package_scan_sends_the_zip_under_the_package_id()
        {
            Write("app/main.rb");

            await CreateProvider().CreateSastProxyPackageScanAsync(_folder, "pkg-1", CancellationToken.None);

            Assert.Equal("app/main.rb", _sast.Store.EngineScans.Values.Single(s => s.PackageId == "pkg-1").Files.Single());
            // Port 9 has no listener, so the package upload surfaces the connection failure as an
            // HttpRequestException instead of swallowing it.
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                CreateProvider("http://127.0.0.1:9").CreateSastProxyPackageScanAsync(_folder, "pkg-2", CancellationToken.None));
        }

        [Fact]
        public async Task Results_file_in_folder_is_returned_and_published_without_scanning()
        {
            Write("src/main.rb");
            // A results file with this exact name in the folder is taken as the scan result.
            Write("cxsca-sast-results.json", "[{\"q\":1}]");

            var scanId = Guid.NewGuid();
            var result = await CreateProvider().RunSastProxyScanAsync(_folder, CancellationToken.None, scanId);

            Assert.Equal("[{\"q\":1}]", result);
            // No engine scan exists for this id, yet the file content is published under it.
            Assert.False(_sast.Store.EngineScans.ContainsKey(scanId));
            Assert.Equal("[{\"q\":1}]", _sast.Store.Published[scanId]);
        }

        [Theory]
        [InlineData("12", null)]
        [InlineData(null, "CxServer/Team/Project")]
        public async Task Project_id_or_name_takes_the_server_route_instead_of_the_folder(string projectId, string projectName)
        {
            Write("main.rb");
            // Each row sets only one of projectId and projectName, while the folder still holds a
            // Ruby file that a folder scan would pick up.
            var settings = new SastServerSettings("http://127.0.0.1:9", "user",
                new SastServerAuthenticationDetails("password", "pw"), _folder, projectId, projectName, null);

            var result = await CreateProvider().RunSastProxyScanAsync(new SastProxyScanRequest(settings));

            // No server answers on the discard port, so the server route gives no results and the
            // folder is never scanned.
            Assert.Null(result);
            Assert.DoesNotContain(_sast.Store.EngineScans.Values, s => s.Files.Contains("main.rb"));
        }

        [Fact]
        public async Task Server_route_without_an_authentication_type_logs_in_with_the_password()
        {
            // The authentication type is null and only a password is given. The user and password
            // match the fixture's, and project 11 is expected to carry an SQL_Injection finding.
            var settings = new SastServerSettings(_sast.Url, "sast",
                new SastServerAuthenticationDetails(null, "sast-secret"), _folder, "11", null, null);

            var result = await CreateProvider().RunSastProxyScanAsync(new SastProxyScanRequest(settings));

            Assert.Contains("SQL_Injection", result);
        }
    }

    /// <summary>
    /// The one-minute timeouts, a single retry and a zero status interval keep polling and failures
    /// quick. The default host on port 9 fails fast when no host is set.
    /// </summary>
    internal sealed class TestSastConfiguration : ISastClientConfiguration
    {
        /// <summary>
        /// A public field so CreateProvider can set it in an object initializer. GetLanguagesArray
        /// returns it unchanged.
        /// </summary>
        public SastSupportedLanguages[] Unsupported = Array.Empty<SastSupportedLanguages>();
        public int OldResultsThresholdMinutes { get; set; } = 60;
        public int EngineResultsSendTimeOut => 1;
        public int EngineResultsReceiveTimeOut => 1;
        public string SastProxyHost { get; set; } = "http://127.0.0.1:9";
        public string SastProxyApiVersion => "v1";
        public int StatusCheckIntervalInSeconds => 0;
        public int ScanTimeoutInMinutes => 1;
        public int Retries => 1;
        public bool UseSastEngineDiscovery { get; set; }
        public SastSupportedLanguages[] GetLanguagesArray() => Unsupported;
    }
}
