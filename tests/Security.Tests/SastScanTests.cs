/*
 * Runs the CLI's SAST options against in-process SAST and cloud services. SastServiceFixture
 * starts the SAST service with fixed credentials, and Sast builds the matching flags plus a
 * project selector. One test checks what an offline run saves from the SAST server. The other
 * checks that an online run forwards SAST results to the cloud service and turns exploitable path
 * on only when they are sent.
 */
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using SastService;
using Xunit;

namespace Security.Tests
{
    public sealed class SastServiceFixture : StubServiceFixture<SastStore>
    {
        /// <summary>
        /// Sast passes this user, so a row logs in only when it also passes this password.
        /// </summary>
        protected override WebApplication Create(string urls) =>
            SastService.Program.Create(new[] { urls, "--User=sast", "--Password=sast-secret" });
    }

    /// <summary>
    /// The CLI's SAST route: results read from the SAST server replacement.
    /// </summary>
    public class SastScanTests : IClassFixture<SastServiceFixture>, IClassFixture<CloudServiceFixture>
    {
        private readonly SastServiceFixture _sast;
        private readonly CloudServiceFixture _cloud;
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public SastScanTests(SastServiceFixture sast, CloudServiceFixture cloud)
        {
            _sast = sast;
            _cloud = cloud;
        }

        private string WriteProject() => CliTests.WriteRubyProject(_folder, "rexml", "rexml (3.2.6)");

        /// <summary>
        /// projectFlag chooses how the SAST project is selected, by name or by id.
        /// </summary>
        private string[] Sast(string password, string projectFlag, string project) => new[]
            { "--sast-server", _sast.Url, "--sast-username", "sast", "--sast-password", password, projectFlag, project };

        /// <summary>
        /// Correct login to the WebShop project saves its findings. A wrong password gives an empty
        /// file. The Legacy project also gives an empty file.
        /// </summary>
        [Theory]
        [InlineData("sast-secret", "CxServer/SP/Company/WebShop", "SQL_Injection")]
        [InlineData("wrong", "CxServer/SP/Company/WebShop", "")]
        [InlineData("sast-secret", "CxServer/Legacy", "")]
        public void Offline_scan_saves_the_recent_results_of_the_sast_server(string password, string sastProject, string expected)
        {
            var sastResult = "sast.json";

            var (exitCode, _) = CliTests.RunScaResolver(_folder, new[]
                {
                    "offline", "-s", WriteProject(), "--sast-result-path", sastResult,
                    "--logs-directory", Path.Combine(_folder, "logs")
                }.Concat(Sast(password, "--sast-project-name", sastProject)).ToArray());

            // The exit code stays 0 even when the SAST step yields nothing, so SAST trouble does
            // not fail the offline run.
            Assert.Equal(0, exitCode);
            var saved = File.ReadAllText(Path.Combine(_folder, sastResult));
            if (expected.Length == 0)
            {
                // The result file is still written, only empty.
                Assert.Empty(saved);
                return;
            }

            Assert.Contains(expected, saved);
            // An older finding held for the project must be left out of the saved results.
            Assert.DoesNotContain("Old_Finding", saved);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Online_scan_sends_the_sast_results_and_sets_exploitable_path_to_match(bool withSast)
        {
            var project = Path.GetFileName(_folder);
            var args = new[]
            {
                "online", "-s", WriteProject(), "-n", project, "-a", "acme", "-u", "alice", "-p", "secret",
                "--api-url", _cloud.Url + "/api", "--access-control-url", _cloud.Url + "/identity",
                "--logs-directory", Path.Combine(_folder, "logs")
            };

            // Without the SAST flags the run is the same, which isolates what the SAST options
            // change.
            var (exitCode, output) = CliTests.RunScaResolver(_folder,
                withSast ? args.Concat(Sast("sast-secret", "--sast-project-id", "11")).ToArray() : args);

            Assert.Equal(0, exitCode);
            var projectId = _cloud.Store.Projects[project].Id;
            var scan = _cloud.Store.Scans.Values.Single(s => s.ProjectId == projectId);
            Assert.Equal(withSast, scan.SastResult.Contains("SQL_Injection"));
            Assert.Equal(withSast, _cloud.Store.Settings[projectId].EnableExploitablePath);
            // Without SAST settings the CLI reports that it skipped SAST, yet still exits 0.
            Assert.Equal(!withSast, output.Contains("Invalid SAST settings, sast scan skipped"));
        }
    }
}
