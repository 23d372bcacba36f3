/*
 * Drives the resolver as an outside process and checks its exit codes, console text and written
 * files. RunScaResolver starts the executable from the test output folder in a chosen working
 * directory and returns the exit code with stdout followed by stderr. WriteRubyProject lays out a
 * minimal Gemfile and Gemfile.lock for the resolver to scan. Each test instance gets a fresh
 * temporary folder that serves as both the working directory and the project parent, so relative
 * result and evidence paths land inside it. Other test classes reuse both static helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Peldera.SourceResolver;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Runs the built ScaResolver executable, as a user does: Main ends the process with its exit code.
    /// </summary>
    public class CliTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary
        /// directory.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The executable is expected next to the test assembly, in AppContext.BaseDirectory.
        /// </summary>
        internal static (int ExitCode, string Output) RunScaResolver(string workingDirectory, params string[] args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ScaResolver"))
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList hands each string to the process as one argument with no manual
            // quoting, so a path with spaces stays one argument.
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using var process = Process.Start(startInfo)!;
            // Stderr is drained in the background while stdout is read to the end. Reading both
            // streams one after the other could stall if the child filled the stderr pipe while
            // the test still blocked on stdout.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Stderr is appended after all of stdout, so the interleaving is lost. Anchored checks
            // such as the version regex therefore see stdout first.
            return (process.ExitCode, output + error.Result);
        }

        private (int ExitCode, string Output) Run(params string[] args) => RunScaResolver(_folder, args);

        /// <summary>
        /// A "project" folder below folder whose Gemfile asks for gem and whose Gemfile.lock lists specs.
        /// </summary>
        internal static string WriteRubyProject(string folder, string gem, params string[] specs)
        {
            var project = Directory.CreateDirectory(Path.Combine(folder, "project")).FullName;
            // The gem name is placed between single quotes, so it must not contain one itself.
            File.WriteAllText(Path.Combine(project, "Gemfile"), $"gem '{gem}'\n");
            // Every spec gets four spaces of indent, so a spec passed with two leading spaces ends
            // at six and nests under the spec before it. For example, "  rack (>= 1.3)" after
            // "rack-test (2.1.0)" makes rack a child of rack-test. DEPENDENCIES lists the gem as
            // the only root.
            File.WriteAllText(Path.Combine(project, "Gemfile.lock"), string.Join("\n",
                new[] { "GEM", "  remote: https://rubygems.org/", "  specs:" }.Concat(specs.Select(s => "    " + s))
                    .Concat(new[] { "", "DEPENDENCIES", "  " + gem, "" })));
            return project;
        }

        /// <summary>
        /// The default project has rack-test 2.1.0 as its one root, depending on rack 2.2.8.
        /// </summary>
        private string WriteRubyProject() =>
            WriteRubyProject(_folder, "rack-test", "rack (2.2.8)", "rack-test (2.1.0)", "  rack (>= 1.3)");

        [Theory]
        [InlineData("version")]
        [InlineData("--version")]
        public void Version_prints_the_version_and_exits_0(string verb)
        {
            var (exitCode, output) = Run(verb);

            Assert.Equal(0, exitCode);
            // Only the start of the output is matched, so stdout must open with the tool name and
            // a three-part version.
            Assert.Matches(@"^DormeVia Resolver \d+\.\d+\.\d+", output);
        }

        [Theory]
        [InlineData("--help")]
        [InlineData("-h")]
        public void Help_prints_the_verbs_and_exits_0(string flag)
        {
            var (exitCode, output) = Run(flag);

            Assert.Equal(0, exitCode);
            Assert.Contains("DormeVia Resolver tool.", output);
            Assert.Contains("offline", output);
        }

        [Fact]
        public void Wrong_option_prints_the_help_and_exits_5()
        {
            var (exitCode, output) = Run("offline", "--no-such-option");

            // Exit code 5 comes with the help text, which the test recognises by the --scan-path
            // option name.
            Assert.Equal(5, exitCode);
            Assert.Contains("no-such-option", output);
            Assert.Contains("--scan-path", output);
        }

        [Fact]
        public void Flag_wins_over_the_ini_value_and_the_ini_fills_the_rest()
        {
            var ini = Path.Combine(_folder, "custom.ini");
            // The ini sets both a logs directory and a Debug log level. The flag must win for the
            // directory only, and the Command-line arguments check relies on the ini's Debug level
            // still being applied.
            File.WriteAllText(ini, $"[Logging]\nLogsDirectory = {_folder}/ini-logs\nLogLevel = Debug\n");

            var (_, output) = Run("offline", "--config_path", ini, "--logs_directory", $"{_folder}/flag-logs",
                "-s", WriteRubyProject());

            Assert.Contains($"Writing logs to {_folder}/flag-logs", output);
            Assert.Contains("Command-line arguments:", output);
            // The flag's directory has to receive log files, not just be named in the output.
            Assert.True(Directory.EnumerateFiles($"{_folder}/flag-logs").Any());
        }

        [Theory]
        [InlineData("out/result.json")]
        [InlineData("result.json")]
        public void Offline_scan_saves_the_gems_as_json(string resultPath)
        {
            // resultPath is relative, so it resolves against the working directory _folder. The
            // out/ row also needs the missing folder to be created.
            var (exitCode, output) = Run("offline", "-s", WriteRubyProject(), "-r", resultPath, "-n", "ruby",
                "--logs-directory", Path.Combine(_folder, "logs"));

            Assert.Equal(0, exitCode);
            Assert.Contains(resultPath, output);
            // Reading the file back into the result type checks that the saved JSON round-trips,
            // not just that a file exists.
            var gems = JsonConvert.DeserializeObject<SourceResolverResult>(File.ReadAllText(Path.Combine(_folder, resultPath)))
                .DependencyResolutionResults.Single().Dependencies;
            Assert.Equal("rack-test 2.1.0", gems.Select(d => $"{d.Name} {d.Version}").Single());
            // gems[0] is rack-test, and its one child is the two-space-indented rack spec.
            Assert.Equal("rack 2.2.8", gems[0].Dependencies.Select(d => $"{d.Name} {d.Version}").Single());
        }

        [Theory]
        [InlineData("out/ev.json")]
        [InlineData("ev.json")]
        public void Online_scan_without_cloud_analysis_saves_the_evidence_and_exits_0(string evidencePath)
        {
            // No verb is passed, so the default verb runs. Going by the test name, -l keeps cloud
            // analysis from running, and exit 0 is expected even though no service URL is given.
            var (exitCode, output) = Run("-s", WriteRubyProject(), "-n", "ev", "-l", "--save-evidence-path", evidencePath,
                "-a", "acme", "-u", "alice", "-p", "secret", "--logs-directory", Path.Combine(_folder, "logs"));

            Assert.Equal(0, exitCode);
            // The evidence path is echoed exactly as given, relative or nested.
            Assert.Contains($"Resolved packages information was saved in the {evidencePath} file.", output);
            Assert.Contains("rack-test", File.ReadAllText(Path.Combine(_folder, evidencePath)));
        }

        [Fact]
        public void Password_after_its_option_is_masked_in_the_logged_command_line()
        {
            var (_, output) = Run("offline", "-s", WriteRubyProject(), "--sast-password", "hunter2", "--log-level", "Debug",
                "--logs-directory", Path.Combine(_folder, "logs"));

            // The expected text keeps the next option in place, which pins down that only the
            // value right after --sast-password is replaced.
            Assert.Contains("--sast-password ************* --log-level", output);
            Assert.DoesNotContain("hunter2", output);
        }
    }
}
