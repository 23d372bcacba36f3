// Stand-in for the SAST server and the SAST proxy engine, which cannot be had here: a small ASP.NET
// Core app on loopback serving the calls of the SAST library. The server part (REST under
// /cxrestapi and the SOAP audit service) serves the teams, projects, scans and results of
// sast-data.json to the user it is started with; the engine part (scanservice/) takes a zip of
// sources and answers with one finding per file in it. Settings: Urls, User, Password, DataFile
// (command line, e.g. --Urls=http://127.0.0.1:8100 --User=sast --Password=secret).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SastService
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
            builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:8100");
            builder.Services.AddSingleton(new SastStore(builder.Configuration));
            var app = builder.Build();
            var store = app.Services.GetRequiredService<SastStore>();

            // This stub checks only the username and password form fields and answers with an
            // access_token alone, whereas an OAuth token response also states the token type.
            app.MapPost("/cxrestapi/auth/identity/connect/token", (HttpRequest request) =>
                store.IsUser(request.Form["username"], request.Form["password"])
                    ? Results.Ok(new { access_token = store.NewToken() })
                    : Results.BadRequest(new { error = "invalid_grant" }));
            app.MapPost("/cxrestapi/auth/identity/login", (LoginDto login, HttpResponse response) =>
            {
                if (!store.IsUser(login.UserName, login.Password))
                {
                    return Results.Unauthorized();
                }

                response.Cookies.Append("idsrv.session", store.NewSession());
                return Results.Ok();
            });

            var rest = app.MapGroup("/cxrestapi").AddEndpointFilter(async (context, next) =>
                store.HasToken(context.HttpContext.Request) ? await next(context) : Results.Unauthorized());
            rest.MapGet("/auth/teams", () => store.Data.Teams.Select(t => new { id = t.Id, fullName = t.FullName }));
            rest.MapGet("/projects", (string projectName, long? teamId) => store.Data.Projects
                .Where(p => p.Name == projectName && (teamId == null || p.TeamId == teamId))
                .Select(p => new { id = p.Id, name = p.Name }));
            rest.MapGet("/sast/scans", (string scanStatus, long projectId) => store.Data.Scans
                .Where(s => s.ProjectId == projectId && scanStatus == "Finished")
                .Select(s => new { id = s.Id, dateAndTime = new { engineFinishedOn = DateTime.Now.AddMinutes(-s.FinishedMinutesAgo).ToString("s") } }));
            rest.MapGet("/sast/scans/{id:long}/resultsStatistics", (long id) =>
                store.Data.Scans.FirstOrDefault(s => s.Id == id) is { } scan
                    ? Results.Ok(new { infoSeverity = scan.Results.Count(r => r.Severity == "Info") })
                    : Results.NotFound());

            app.MapPost("/CxWebInterface/Audit/CxAuditWebService.asmx", async (HttpRequest request) =>
                Results.Content(store.Soap(await XDocument.LoadAsync(request.Body, LoadOptions.None, default)), "text/xml; charset=utf-8"));

            app.MapPost("/scanservice/api/{version}/scan", async (HttpRequest request) => store.StartScan(await request.ReadFormAsync()));
            app.MapPost("/scanservice/api/{version}/packagescan/{packageId}", async (string packageId, HttpRequest request) =>
                store.StartScan(await request.ReadFormAsync(), packageId));
            app.MapGet("/scanservice/api/{version}/scan/{id:guid}/status", (Guid id) =>
                store.EngineScans.TryGetValue(id, out var scan)
                    ? Results.Ok(new { Status = scan.StatusCalls++ == 0 ? "Running" : "Done" })
                    : Results.NotFound());
            app.MapGet("/scanservice/api/{version}/scan/{id:guid}/results", (Guid id) =>
                store.EngineScans.TryGetValue(id, out var scan) ? Results.Json(scan.Results) : Results.NotFound());
            app.MapPost("/scanservice/raw-results/{scanId:guid}", (Guid scanId, RawResultsDto body) =>
            {
                using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(body.SastRawResults)), CompressionMode.Decompress);
                store.Published[scanId] = new StreamReader(gzip).ReadToEnd();
                return Results.Ok();
            });

            return app;
        }
    }

    public sealed record LoginDto(string UserName, string Password);

    public sealed record RawResultsDto(string SastRawResults);

    public sealed record Team(long Id, string FullName);

    public sealed record Project(long Id, string Name, long TeamId);

    public sealed record Finding(string QueryName, string QueryGroupName, string Severity, string SourceFile, int SourceLine,
        string DestFile, int DestLine);

    public sealed record Scan(long Id, long ProjectId, int FinishedMinutesAgo, List<Finding> Results);

    public sealed record SastData(List<Team> Teams, List<Project> Projects, List<Scan> Scans);

    public sealed class EngineScan
    {
        public string PackageId { get; init; }
        public List<string> Files { get; init; }
        public string Languages { get; init; }
        public string Results { get; init; }
        public int StatusCalls { get; set; }
    }

    public sealed class SastStore
    {
        private static readonly XNamespace SoapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Tokens and sessions stay valid until the process ends, since nothing here removes them,
        /// whereas a real server's access tokens expire.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _tokens = new();
        private readonly ConcurrentDictionary<string, bool> _sessions = new();

        public SastStore(IConfiguration configuration)
        {
            _configuration = configuration;
            Data = JsonSerializer.Deserialize<SastData>(File.ReadAllText(
                configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "sast-data.json")));
        }

        public SastData Data { get; }
        public ConcurrentDictionary<Guid, EngineScan> EngineScans { get; } = new();
        public ConcurrentDictionary<Guid, string> Published { get; } = new();

        public bool IsUser(string user, string password) => user == _configuration["User"] && password == _configuration["Password"];

        public string NewToken() => Remember(_tokens);

        public string NewSession() => Remember(_sessions);

        private static string Remember(ConcurrentDictionary<string, bool> keys)
        {
            var key = Guid.NewGuid().ToString("N");
            keys[key] = true;
            return key;
        }

        /// <summary>
        /// The header must begin with exactly "Bearer " in this stub, though HTTP treats the scheme
        /// name as case-insensitive.
        /// </summary>
        public bool HasToken(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && _tokens.ContainsKey(header[7..]);

        /// <summary>
        /// Answers GetResultSummary (the results counted by query group) and GetResults of a scan for
        /// a live session, as document/literal SOAP 1.1.
        /// </summary>
        public string Soap(XDocument envelope)
        {
            var call = envelope.Root!.Element(SoapEnvelope + "Body")!.Elements().First();
            var operation = call.Name.LocalName;
            var scanId = (long?)call.Element(Tempuri + "scanId");
            var scan = Data.Scans.FirstOrDefault(s => s.Id == scanId);
            var result = new XElement(Tempuri + (operation + "Result"));
            if (!_sessions.ContainsKey((string)call.Element(Tempuri + "sessionId") ?? string.Empty) || scan == null)
            {
                result.Add(new XElement(Tempuri + "IsSuccesfull", false));
            }
            else if (operation == "GetResultSummary")
            {
                result.Add(new XElement(Tempuri + "IsSuccesfull", true), new XElement(Tempuri + "SummaryList",
                    scan.Results.GroupBy(r => r.QueryGroupName).Select(g => new XElement(Tempuri + "CxWSResultSummary",
                        new XElement(Tempuri + "QueryGroupName", g.Key), new XElement(Tempuri + "Count", g.Count())))));
            }
            else if (operation == "GetResults")
            {
                result.Add(new XElement(Tempuri + "IsSuccesfull", true), new XElement(Tempuri + "ResultCollection",
                    new XElement(Tempuri + "Results", scan.Results.Select(r => new XElement(Tempuri + "CxWSSingleResultData",
                        typeof(Finding).GetProperties().Select(p => new XElement(Tempuri + p.Name, p.GetValue(r))))))));
            }

            return new XDocument(new XElement(SoapEnvelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SoapEnvelope.NamespaceName),
                new XElement(SoapEnvelope + "Body", new XElement(Tempuri + (operation + "Response"), result)))).ToString();
        }

        /// <summary>
        /// Keeps the uploaded zip's file list and one finding per file, and answers with the links of
        /// the scan's status and results.
        /// </summary>
        public IResult StartScan(IFormCollection form, string packageId = null)
        {
            using var zip = new ZipArchive(form.Files["src.zip"]!.OpenReadStream());
            var files = zip.Entries.Select(e => e.FullName).ToList();
            var id = Guid.TryParse(form["scanId"], out var scanId) ? scanId : Guid.NewGuid();
            EngineScans[id] = new EngineScan
            {
                PackageId = packageId,
                Files = files,
                Languages = form["languages"],
                Results = JsonSerializer.Serialize(files.Select(f => new Finding("Source_File", "Exploitable_Path", "Info", f, 1, f, 1)))
            };
            return Results.Ok(new
            {
                StatusLink = $"scanservice/api/v1/scan/{id}/status",
                ResultsStringLink = $"scanservice/api/v1/scan/{id}/results"
            });
        }
    }
}
