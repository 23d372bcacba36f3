using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peldera.Logging.Logger;
using Peldera.SastCorrelationInfra;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;
using Xunit;

namespace Security.Tests
{
    public class SastProxyProviderTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly RecordingProxyClient _proxyClient = new RecordingProxyClient();

        public void Dispose() => Directory.Delete(_folder, true);

        private ISastProxyProvider CreateProvider(params SastSupportedLanguages[] unsupported)
        {
            var configuration = new TestSastConfiguration { Unsupported = unsupported };
            var server = new SastServerProvider(new SastClientsProvider(configuration),
                LogManager.GetLogger(typeof(SastServerProvider)), default, configuration);
            return new SastProxyProvider(_proxyClient, server, configuration);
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

            var result = await CreateProvider(SastSupportedLanguages.JavaScript).RunSastProxyScanAsync(_folder, CancellationToken.None);

            Assert.Equal("scanned", result);
            Assert.Equal(new[] { SastSupportedLanguages.CSharp, SastSupportedLanguages.Ruby },
                _proxyClient.Languages.OrderBy(l => l));
            using var zip = new ZipArchive(new MemoryStream(_proxyClient.Zip));
            Assert.Equal(new[] { "app/main.rb", "lib/Tool.cs" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        }

        [Fact]
        public async Task Folder_without_supported_languages_is_refused_by_both_scans()
        {
            Write("notes.txt");

            var scan = await Assert.ThrowsAsync<ArgumentException>(() =>
                CreateProvider().RunSastProxyScanAsync(_folder, CancellationToken.None));
            Assert.Equal("path contains no currently supported languages", scan.Message);
            await Assert.ThrowsAsync<NoSupportedLanguagesException>(() =>
                CreateProvider().CreateSastProxyPackageScanAsync(_folder, "pkg", CancellationToken.None));
            Assert.Null(_proxyClient.Zip);
        }

        [Fact]
        public async Task Results_file_in_folder_is_returned_and_published_without_scanning()
        {
            Write("src/main.rb");
            Write("cxsca-sast-results.json", "[{\"q\":1}]");

            var result = await CreateProvider().RunSastProxyScanAsync(_folder, CancellationToken.None);

            Assert.Equal("[{\"q\":1}]", result);
            Assert.Null(_proxyClient.Zip);
            using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(_proxyClient.Published.SastRawResults)),
                CompressionMode.Decompress);
            Assert.Equal("[{\"q\":1}]", new StreamReader(gzip).ReadToEnd());
        }

        [Theory]
        [InlineData("12", null)]
        [InlineData(null, "CxServer/Team/Project")]
        public async Task Project_id_or_name_takes_the_server_route_instead_of_the_folder(string projectId, string projectName)
        {
            Write("main.rb");
            var settings = new SastServerSettings("http://127.0.0.1:9", "user",
                new SastServerAuthenticationDetails("password", "pw"), _folder, projectId, projectName, null);

            var result = await CreateProvider().RunSastProxyScanAsync(new SastProxyScanRequest(settings));

            // No server answers on the discard port, so the server route gives no results and the
            // folder is never scanned.
            Assert.Null(result);
            Assert.Null(_proxyClient.Zip);
        }

        private sealed class RecordingProxyClient : ISastProxyClient
        {
            public byte[] Zip;
            public SastSupportedLanguages[] Languages;
            public SastResultsDto Published;

            public Task<string> RunSastProxyScanAsync(byte[] scanZipFile, SastSupportedLanguages[] languages, Guid scanId,
                CancellationToken cancellationToken)
            {
                Zip = scanZipFile;
                Languages = languages;
                return Task.FromResult("scanned");
            }

            public Task CreateSastProxyPackageScanAsync(byte[] scanZipFile, string packageId, SastSupportedLanguages[] languages,
                CancellationToken cancellationToken)
            {
                Zip = scanZipFile;
                return Task.CompletedTask;
            }

            public Task<bool> PublishSastResultsAsync(Guid scanId, SastResultsDto sastResultsDto, CancellationToken cancellationToken)
            {
                Published = sastResultsDto;
                return Task.FromResult(true);
            }
        }
    }

    internal sealed class TestSastConfiguration : ISastClientConfiguration
    {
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
