/*
 * Resolves Ruby projects in-process through the Autofac container rather than the executable. Scan
 * registers the source resolver and Ruby gems modules plus a logger, then scans the per-test
 * temporary folder with everything under skip/ excluded. Write creates files there and makes
 * parent folders as needed. The tests cover a hand-written lock file, a Gemfile that has to be
 * locked by bundler, and a lock file that cannot be read.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using Peldera.Logging.Logger;
using Peldera.SourceResolver;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.RubyGem;
using Xunit;

namespace Security.Tests
{
    public class RubyGemsResolutionTests
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        private Task<SourceResolverResult> Scan(bool newTree = false)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<SourceResolverRegistrar>();
            builder.RegisterModule<RubyGemsRegistrarModule>();
            // The logger is registered under every interface it implements, so any component
            // asking for one of those interfaces gets it.
            builder.Register(_ => LogManager.GetLogger(typeof(RubyGemsResolutionTests))).AsImplementedInterfaces();
            return builder.Build().Resolve<ISourceResolver>().ScanProjectAsync(_folder,
                new ScanArguments { ShouldUseNewTreeStructure = newTree, ExcludePatterns = new ScanFilePattern("skip/**") });
        }

        private void Write(string relativePath, string text)
        {
            var path = Path.Combine(_folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        [Fact]
        public async Task Lock_file_gives_roots_children_and_versions_and_survives_json()
        {
            Write("Gemfile", "gem 'rails'\n");
            Write("skip/Gemfile", "gem 'x'\n");
            // Roots come from DEPENDENCIES: rails, tool (from the GIT section, marked with !) and
            // bundler. In GEM, rails needs activesupport and bundler, activesupport points back to
            // rails, and nokogiri carries a platform suffix.
            Write("Gemfile.lock", string.Join("\n",
                "GIT", "  remote: https://example.org/tool.git", "  revision: abc", "  specs:", "    tool (2.0.0)", "",
                "GEM", "  remote: https://rubygems.org/", "  specs:",
                "    rails (7.0.1)", "      activesupport (= 7.0.1)", "      bundler (>= 1.15.0)",
                "    activesupport (7.0.1)", "      nokogiri (~> 1.13)", "      rails",
                "    nokogiri (1.13.3-x86_64-linux)", "", "PLATFORMS", "  x86_64-linux", "",
                "DEPENDENCIES", "  rails (~> 7.0)", "  tool!", "  bundler", "", "BUNDLED WITH", "   2.3.15", ""));

            // The round trip through JSON checks that the tree survives serialization, as a saved
            // result file must.
            var saved = JsonConvert.SerializeObject(await Scan());
            var result = JsonConvert.DeserializeObject<SourceResolverResult>(saved).DependencyResolutionResults.Single();

            Assert.Equal(DependencyResolverStatus.Completed, result.Status);
            Assert.Equal("Gemfile", result.PackageManagerFile);
            // bundler is listed in DEPENDENCIES and under rails, yet it appears nowhere in the
            // expected tree.
            Assert.Equal(new[] { "rails 7.0.1", "tool 2.0.0" }, result.Dependencies.Select(d => $"{d.Name} {d.Version}"));
            // rails has exactly one child, activesupport, since bundler is left out.
            var activeSupport = result.Dependencies[0].Dependencies.Single();
            Assert.Equal("activesupport", activeSupport.Name);
            // The -x86_64-linux suffix is dropped from nokogiri's version. rails, listed under
            // activesupport, is not repeated as its child.
            Assert.Equal("nokogiri 1.13.3", activeSupport.Dependencies.Select(d => $"{d.Name} {d.Version}").Single());
            Assert.Empty(activeSupport.Dependencies[0].Dependencies);
        }

        [Fact]
        public async Task Gemfile_without_lock_is_locked_by_bundler()
        {
            // alpha's gemspec adds beta as a dependency, and the Gemfile takes both gems from
            // local paths.
            Write("vendor/alpha/alpha.gemspec", "Gem::Specification.new do |s|\n s.name = 'alpha'; s.version = '1.2.0'; s.summary = 'a'; s.authors = ['x']; s.files = []\n s.add_dependency 'beta'\nend\n");
            Write("vendor/beta/beta.gemspec", "Gem::Specification.new do |s|\n s.name = 'beta'; s.version = '0.3.1'; s.summary = 'b'; s.authors = ['x']; s.files = []\nend\n");
            Write("Gemfile", "source 'https://rubygems.org'\ngem 'alpha', path: 'vendor/alpha'\ngem 'beta', path: 'vendor/beta'\n");

            var result = (await Scan(newTree: true)).DependencyResolutionResults.Single();

            Assert.Equal(DependencyResolverStatus.Completed, result.Status);
            // The lock produced by bundler must not be left behind in the scanned folder.
            Assert.False(File.Exists(Path.Combine(_folder, "Gemfile.lock")));
            var alpha = result.Dependencies.First(d => d.Name == "alpha");
            Assert.True(alpha.IsRoot);
            Assert.Equal("1.2.0", alpha.Version);
            // In the new tree, Children holds ids, which are looked up in the same flat
            // Dependencies list.
            Assert.Equal("beta", result.Dependencies.Single(d => d.Id == alpha.Children.Single()).Name);
        }

        [Fact]
        public async Task Unreadable_lock_file_fails_with_its_message()
        {
            Write("Gemfile", "gem 'rails'\n");
            // A symbolic link to a missing target makes Gemfile.lock present in the folder but
            // impossible to open.
            File.CreateSymbolicLink(Path.Combine(_folder, "Gemfile.lock"), Path.Combine(_folder, "missing"));

            var result = (await Scan()).DependencyResolutionResults.Single();

            Assert.Equal(DependencyResolverStatus.Failed, result.Status);
            // The message names the full lock path, and the failed result carries no dependencies.
            Assert.Equal($"Failed to process file '{Path.Combine(_folder, "Gemfile.lock")}'", result.Message);
            Assert.Empty(result.Dependencies);
        }
    }
}
