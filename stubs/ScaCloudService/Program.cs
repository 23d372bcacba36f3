// Stand-in for the cloud SCA service, which cannot be had here: a small ASP.NET Core app on loopback
// serving the calls ScaAppClient makes. It keeps what is uploaded in memory and computes its answers
// from it: package counts from the uploaded resolver result, vulnerabilities from advisories.csv and
// policies from policies.json. Settings: Urls, User, Password, Account, SsoProvider, AdvisoriesFile,
// PoliciesFile (command line, e.g. --Urls=http://127.0.0.1:5080 --User=alice).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ScaCloudService
{
    public static class Program
    {
        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args, ContentRootPath = AppContext.BaseDirectory
            });
            builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5080");
            builder.Services.AddSingleton(new CloudStore(builder.Configuration));
            var app = builder.Build();
            var store = app.Services.GetRequiredService<CloudStore>();

            app.MapPost("/identity/connect/token", (HttpRequest request) => store.IssueToken(request.Form));

            var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
                store.IsAuthorized(context.HttpContext.Request) ? await next(context) : Results.Unauthorized());

            api.MapGet("/projects", (string name) =>
                store.Projects.Values.FirstOrDefault(p => p.Name == name) is { } project ? Results.Ok(project) : Results.NotFound());
            api.MapPost("/projects", (ProjectDto body) =>
            {
                var project = store.Projects.GetOrAdd(body.Name, name => new ProjectDto { Id = Guid.NewGuid(), Name = name });
                return Results.Created($"/api/projects/{project.Id}", project);
            });
            api.MapGet("/projects/{id:guid}/settings", (Guid id) => store.Settings.GetOrAdd(id, _ => new ProjectSettings()));
            api.MapPut("/projects/{id:guid}/settings", (Guid id, ProjectSettings settings) =>
            {
                store.Settings[id] = settings;
                return Results.NoContent();
            });
            api.MapPost("/projects/{id:guid}/risk-analysis", (Guid id, JsonObject body) => store.Analyze(id, body));
            api.MapPost("/scans/{scanId:guid}/manifests", async (Guid scanId, HttpRequest request) =>
            {
                var files = (await request.ReadFormAsync()).Files;
                store.Manifests[scanId] = files.Select(f => f.FileName).ToList();
                return Results.Ok(new { files.Count });
            });
            api.MapGet("/risk-reports/{id:guid}/summary", (Guid id) => store.ByReport(id) is { } scan ? Results.Ok(scan.Summary) : Results.NotFound());
            api.MapGet("/risk-reports/{id:guid}/warnings", (Guid id) => store.ByReport(id) is { } scan ? Results.Ok(scan.Warnings) : Results.NotFound());
            api.MapGet("/policy-evaluation/scans/{scanId:guid}", (Guid scanId) =>
                store.Scans.TryGetValue(scanId, out var scan) ? Results.Ok(store.EvaluatePolicies(scan)) : Results.NotFound());
            api.MapGet("/reports/{scanId:guid}", (Guid scanId, string type, string format, string content) =>
                store.Scans.TryGetValue(scanId, out var scan) ? store.Report(scan, type, format, content) : Results.NotFound());

            return app;
        }
    }

    public sealed class ProjectDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class ProjectSettings
    {
        public bool EnableExploitablePath { get; set; }
    }

    public sealed record Package(string Name, string Version, bool IsDirect, string Severity);

    public sealed record Warning(string WarningCode, List<string> AffectedFiles);

    public sealed record Summary(int TotalPackages, int DirectPackages, int HighVulnerabilityCount,
        int MediumVulnerabilityCount, int LowVulnerabilityCount);

    public sealed record Scan(Guid ScanId, Guid RiskReportId, Guid ProjectId, string Status, List<Package> Packages,
        Summary Summary, List<Warning> Warnings, string SastResult);

    public sealed record PolicyRule(string Name, string Severity);

    public sealed record Policy(string Name, bool BreakBuild, List<PolicyRule> Rules);

    public sealed class CloudStore
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Issued tokens stay valid until the process ends, since nothing removes them, whereas a
        /// real service's access tokens expire.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _tokens = new();
        private readonly Dictionary<(string, string), string> _advisories;
        private readonly List<Policy> _policies;

        public CloudStore(IConfiguration configuration)
        {
            _configuration = configuration;
            _advisories = File.ReadLines(configuration["AdvisoriesFile"] ?? Path.Combine(AppContext.BaseDirectory, "advisories.csv"))
                .Where(l => l.Length > 0 && !l.StartsWith('#'))
                .Select(l => l.Split(','))
                .ToDictionary(f => (f[0].Trim(), f[1].Trim()), f => f[2].Trim());
            _policies = JsonSerializer.Deserialize<List<Policy>>(
                File.ReadAllText(configuration["PoliciesFile"] ?? Path.Combine(AppContext.BaseDirectory, "policies.json")));
        }

        public ConcurrentDictionary<string, ProjectDto> Projects { get; } = new();
        public ConcurrentDictionary<Guid, ProjectSettings> Settings { get; } = new();
        public ConcurrentDictionary<Guid, Scan> Scans { get; } = new();
        public ConcurrentDictionary<Guid, List<string>> Manifests { get; } = new();

        /// <summary>
        /// The password grant needs the user, password and account the service was started with; the
        /// SSO grant needs its provider and the account.
        /// </summary>
        public IResult IssueToken(IFormCollection form)
        {
            var accountMatches = form["account"] == _configuration["Account"];
            var granted = form["grant_type"].ToString() switch
            {
                "password" => accountMatches && form["username"] == _configuration["User"] && form["password"] == _configuration["Password"],
                "sso" => accountMatches && !string.IsNullOrEmpty(_configuration["SsoProvider"]) && form["sso_provider"] == _configuration["SsoProvider"],
                _ => false
            };
            if (!granted)
            {
                return Results.Unauthorized();
            }

            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            _tokens[token] = true;
            // The answer carries only access_token, whereas an OAuth token response also states
            // the token type.
            return Results.Ok(new { access_token = token });
        }

        /// <summary>
        /// The header must begin with exactly "Bearer " in this stub, though HTTP treats the scheme
        /// name as case-insensitive.
        /// </summary>
        public bool IsAuthorized(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && _tokens.ContainsKey(header[7..]);

        public Scan ByReport(Guid riskReportId) => Scans.Values.FirstOrDefault(s => s.RiskReportId == riskReportId);

        /// <summary>
        /// Every package of the uploaded trees once, by name and version; a scan with no manifest
        /// resolved fails, and each manifest that did not resolve gives a warning.
        /// </summary>
        public object Analyze(Guid projectId, JsonObject body)
        {
            var results = body["ResolverResult"]?["DependencyResolutionResults"]?.AsArray() ?? new JsonArray();
            var packages = new Dictionary<(string, string), Package>();
            void Collect(JsonArray nodes)
            {
                foreach (var node in nodes ?? new JsonArray())
                {
                    var key = ((string)node["Name"], (string)node["Version"]);
                    var isDirect = (bool?)node["IsRoot"] == true || (packages.TryGetValue(key, out var seen) && seen.IsDirect);
                    packages[key] = new Package(key.Item1, key.Item2, isDirect, _advisories.GetValueOrDefault(key));
                    Collect(node["Dependencies"]?.AsArray());
                }
            }

            foreach (var result in results)
            {
                Collect(result["Dependencies"]?.AsArray());
            }

            var list = packages.Values.ToList();
            int Count(string severity) => list.Count(p => p.Severity == severity);
            var scan = new Scan(Guid.NewGuid(), Guid.NewGuid(), projectId,
                results.Any(r => (int?)r["Status"] == 0) ? "Completed" : "Failed",
                list, new Summary(list.Count, list.Count(p => p.IsDirect), Count("High"), Count("Medium"), Count("Low")),
                results.Where(r => (int?)r["Status"] != 0)
                    .Select(r => new Warning("ManifestNotResolved", new List<string> { (string)r["PackageManagerFile"] })).ToList(),
                (string)body["SastResult"]);
            Scans[scan.ScanId] = scan;
            return new { scan.ScanId, scan.RiskReportId, ScanStatusCode = scan.Status };
        }

        public IEnumerable<object> EvaluatePolicies(Scan scan) => _policies.Select(policy =>
        {
            var rules = policy.Rules.Select(r => new { r.Name, IsViolated = scan.Packages.Any(p => p.Severity == r.Severity) }).ToList();
            return new { policy.Name, IsViolated = rules.Any(r => r.IsViolated), Actions = new { policy.BreakBuild }, Rules = rules };
        });

        /// <summary>
        /// The risk report as json or csv, of every package or, with the Vulnerabilities content,
        /// of the vulnerable ones.
        /// </summary>
        public IResult Report(Scan scan, string type, string format, string content)
        {
            if (!string.Equals(type, "RiskReport", StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest($"Unknown report type '{type}'");
            }

            var packages = string.Equals(content, "Vulnerabilities", StringComparison.OrdinalIgnoreCase)
                ? scan.Packages.Where(p => p.Severity != null).ToList()
                : scan.Packages;
            return format?.ToLowerInvariant() switch
            {
                "json" => Results.Json(new { scan.ScanId, scan.Summary, Packages = packages }),
                "csv" => Results.Text("Name,Version,Direct,Severity\n" +
                    string.Concat(packages.Select(p => $"{p.Name},{p.Version},{p.IsDirect},{p.Severity}\n")), "text/csv", Encoding.UTF8),
                _ => Results.BadRequest($"Unknown report format '{format}'")
            };
        }
    }
}
