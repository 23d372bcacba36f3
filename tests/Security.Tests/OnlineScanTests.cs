/*
 * Runs the resolver's online, upload and exit-code paths against an in-process cloud service.
 * StubServiceFixture starts a web app on an OS-chosen loopback port before the first test of a
 * class, disposes it afterwards, and exposes the app's store so tests can inspect what the CLI
 * sent. OnlineScanTests writes Ruby projects into a per-test temporary folder whose name doubles
 * as the project name, and points the API, access-control and app URLs at the fixture on every
 * run. The fixture lives for the whole class, so stored projects and scans build up across tests,
 * and lookups go through the per-test project name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ScaCloudService;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A replacement from stubs/, started once per test class on a free loopback port.
    /// </summary>
    public abstract class StubServiceFixture<TStore> : IAsyncLifetime
    {
        private WebApplication _app;

        public string Url { get; private set; }
        /// <summary>
        /// Resolved from the running app's services on each access, so it is only usable between
        /// InitializeAsync and DisposeAsync.
        /// </summary>
        public TStore Store => _app.Services.GetRequiredService<TStore>();

        protected abstract WebApplication Create(string urls);

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port. The bound address is only known once StartAsync
            // returns, which is why Url is read afterwards.
            _app = Create("--Urls=http://127.0.0.1:0");
            await _app.StartAsync();
            // Single works because exactly one URL was requested.
            Url = _app.Urls.Single();
        }

        public Task DisposeAsync() => _app.DisposeAsync().AsTask();
    }

    public sealed class CloudServiceFixture : StubServiceFixture<CloudStore>
    {
        /// <summary>
        /// These are the user, password and account that Run passes, so a run with any other
        /// password is refused.
        /// </summary>
        protected override WebApplication Create(string urls) =>
            ScaCloudService.Program.Create(new[] { urls, "--User=alice", "--Password=secret", "--Account=acme" });
    }

    public class OnlineScanTests : IClassFixture<CloudServiceFixture>
    {
        private readonly CloudServiceFixture _cloud;
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public OnlineScanTests(CloudServiceFixture cloud)
        {
            _cloud = cloud;
        }

        /// <summary>
        /// The temporary directory's own name is unique, which keeps each test's project apart in
        /// the shared store.
        /// </summary>
        private string ProjectName => Path.GetFileName(_folder);

        /// <summary>
        /// Besides the chosen gem, the lock holds rexml 3.2.6 as the gem's child. With the gem as
        /// the only root, this gives 2 dependencies, 1 of them direct, as the summary check
        /// expects.
        /// </summary>
        private string WriteProject(string gem, string version) =>
            CliTests.WriteRubyProject(_folder, gem, $"{gem} ({version})", "  rexml (>= 3)", "rexml (3.2.6)");

        /// <summary>
        /// The password goes through literally with no shell, so "$SCA_TEST_PASSWORD" reaches the
        /// CLI as written and only the CLI itself can expand it.
        /// </summary>
        private (int ExitCode, string Output) Run(string verb, string password, params string[] args) =>
            CliTests.RunScaResolver(_folder, new[]
            {
                verb, "-n", ProjectName, "-a", "acme", "-u", "alice", "-p", password,
                "--api-url", _cloud.Url + "/api", "--access-control-url", _cloud.Url + "/identity",
                "--sca-app-url", _cloud.Url, "--logs-directory", Path.Combine(_folder, "logs")
            }.Concat(args).ToArray());

        [Fact]
        public void Online_scan_prints_the_summary_uploads_the_manifest_and_downloads_the_report()
        {
            var reports = Path.Combine(_folder, "reports");

            var (exitCode, output) = Run("online", "secret", "-s", WriteProject("rack", "2.2.8"),
                "--report-path", reports, "--report-type", "RiskReport", "--report-extension", "csv");

            Assert.Equal(0, exitCode);
            Assert.Contains("Dependencies Found :\t\t\t2 (from which 1 are direct)", output);
            Assert.Contains("Medium severity vulnerabilities:\t1", output);
            Assert.Contains("Medium severity review:\t\tMedium severity vulnerability", output);
            Assert.Contains($"Full report available at: {_cloud.Url}/#/projects/", output);
            // The scan is matched by this test's project id because the class-wide store also
            // holds scans from other tests.
            var scan = _cloud.Store.Scans.Values.Single(s => s.ProjectId == _cloud.Store.Projects[ProjectName].Id);
            // Only the Gemfile is recorded as the manifest for this scan, not the lock file.
            Assert.Equal(new[] { "Gemfile" }, _cloud.Store.Manifests[scan.ScanId]);
            Assert.Contains("rack,2.2.8,True,Medium", File.ReadAllText(Path.Combine(reports, ProjectName + "_RiskReport.csv")));
        }

        /// <summary>
        /// Each row pairs a case with its code. nokogiri 1.13.3 gives 8. A Medium finding with a
        /// Medium threshold gives 6. An unreadable lock gives 4. A refused password gives 3, and
        /// --bypass-exitcode turns that into 0. A password given as an environment-variable
        /// reference succeeds.
        /// </summary>
        [Theory]
        [InlineData("nokogiri", "secret", "", 8)]
        [InlineData("rack", "secret", "--severity-threshold=Medium", 6)]
        [InlineData("unreadable", "secret", "", 4)]
        [InlineData("rack", "wrong", "", 3)]
        [InlineData("rack", "wrong", "--bypass-exitcode", 0)]
        [InlineData("rack", "$SCA_TEST_PASSWORD", "", 0)]
        public void Exit_code_follows_the_result(string gem, string password, string flag, int expected)
        {
            // The variable is set in this process before the run, so the child process inherits
            // it.
            Environment.SetEnvironmentVariable("SCA_TEST_PASSWORD", "secret");
            var project = WriteProject(gem, gem == "nokogiri" ? "1.13.3" : "2.2.8");
            if (gem == "unreadable")
            {
                // The lock file is replaced by a symbolic link to a file that does not exist, so
                // it shows up in the folder but cannot be read.
                File.Delete(Path.Combine(project, "Gemfile.lock"));
                File.CreateSymbolicLink(Path.Combine(project, "Gemfile.lock"), Path.Combine(project, "missing"));
            }

            var args = new List<string> { "-s", project };
            // An empty flag means none. Adding it would pass an empty argument to the CLI.
            if (flag.Length > 0)
            {
                args.Add(flag);
            }

            Assert.Equal(expected, Run("online", password, args.ToArray()).ExitCode);
        }

        [Fact]
        public void Upload_sends_the_saved_resolver_and_sast_results()
        {
            var project = WriteProject("rexml", "3.2.5");
            var resolverResult = Path.Combine(_folder, "result.json");
            var sastResult = Path.Combine(_folder, "sast.json");
            File.WriteAllText(sastResult, "{\"findings\":[]}");
            // The offline run writes the resolver result first. The upload then sends that saved
            // file together with the SAST file.
            Assert.Equal(0, CliTests.RunScaResolver(_folder, "offline", "-s", project, "-r", resolverResult,
                "--logs-directory", Path.Combine(_folder, "logs")).ExitCode);

            var (exitCode, output) = Run("upload", "secret", "-r", resolverResult, "--sast-result-path", sastResult);

            Assert.Equal(0, exitCode);
            Assert.Contains("Low severity vulnerabilities:\t\t1", output);
            // Finding the scan by its SAST payload also shows that the file's content reached the
            // service unchanged.
            var scan = _cloud.Store.Scans.Values.Single(s => s.SastResult == "{\"findings\":[]}");
            // Sending SAST results is expected to turn exploitable path on for the project.
            Assert.True(_cloud.Store.Settings[scan.ProjectId].EnableExploitablePath);
        }
    }
}
