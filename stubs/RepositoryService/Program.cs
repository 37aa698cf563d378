// Stand-in for the repository service: HTTPS on localhost:4242, base /qrs. An in-memory store of
// entities by type seeded from a JSON file, with filters, change notifications, plain rule
// evaluation, log archiving, user directory sync states and app exports. It answers every licence
// question with "no licence". With --mqConnection, changes that `notification/mq` subscriptions ask
// for are written as messages into the PostgreSQL queue that the app distribution service reads.
//
// Start: dotnet RepositoryService.dll --seed seed-scheduler.json [--port 4242] [--hostname localhost]
//        [--cert FILE.pfx --certPassword PW] [--certOut FILE.pem] [--scriptLogFolder DIR] [--logRoot DIR]
//        [--archiveFolder DIR] [--syncDelaySeconds 2] [--mqConnection "Host=...;Database=...;Username=...;Password=..."]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace RepositoryService
{
    /// <summary>
    /// Main hosts a Kestrel server on loopback with the certificate from Certificates.Load and
    /// sends every request to Repository.Handle. Handle routes /qrs paths to HandleQrs and
    /// three-segment GET /tempcontent paths to Download, answering JSON, format and
    /// invalid-operation exceptions with 400. HandleQrs serves its fixed routes and hands any path
    /// that no case takes to Entities, which peels count, id, many and local suffixes off the path
    /// to find the type. The one Repository holds all state: the entity store, whose Changed event
    /// the constructor wires to the notifier, and the export table that Export fills and Download
    /// reads under a lock.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            var config = builder.Configuration;
            int port = config.GetValue("port", 4242);
            var certificate = Certificates.Load(config["cert"], config["certPassword"]);
            // The certificate (no key) as PEM, for callers that pin or trust it.
            if (!string.IsNullOrEmpty(config["certOut"])) File.WriteAllText(config["certOut"], certificate.ExportCertificatePem());
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate, https =>
            {
                // Callers that present a client certificate (mutual TLS) are let in as well.
                https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                https.AllowAnyClientCertificate();
            })));

            var app = builder.Build();
            var log = app.Services.GetService(typeof(ILoggerFactory)) is ILoggerFactory f ? f.CreateLogger("RepositoryService") : null;
            var repository = new Repository(config, log);
            app.Run(repository.Handle);
            log.LogInformation("Repository stand-in listening on https://localhost:{Port}/qrs", port);
            app.Run();
        }
    }

    /// <summary>A certificate for localhost, self-made at start unless a PKCS#12 file is given.</summary>
    public static class Certificates
    {
        public static X509Certificate2 Load(string path, string password)
        {
            if (!string.IsNullOrEmpty(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, password);
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            san.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }
    }

    public sealed class Repository
    {
        /// <summary>Text as it is: no \u escapes for quotes or angle brackets.</summary>
        private static readonly JsonSerializerOptions Wire = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly EntityStore _store = new EntityStore();
        private readonly Notifier _notifier;
        private readonly Rules _rules;
        private readonly ILogger _log;
        private readonly string _hostName;
        private readonly string _scriptLogFolder;
        private readonly string _logRoot;
        private readonly string _archiveFolder;
        private readonly TimeSpan _syncDelay;
        private readonly Dictionary<Guid, (string FileName, byte[] Content)> _exports = new Dictionary<Guid, (string, byte[])>();

        public Repository(IConfiguration config, ILogger log)
        {
            _log = log;
            _hostName = config["hostname"] ?? "localhost";
            var temp = Path.GetTempPath();
            // The engine stand-in writes its script logs to the same default folder.
            _scriptLogFolder = config["scriptLogFolder"] ?? Path.Combine(temp, "engine-standin", "ScriptLogs");
            _logRoot = config["logRoot"] ?? Path.Combine(temp, "scheduler-logs");
            _archiveFolder = config["archiveFolder"] ?? Path.Combine(temp, "repository-standin", "ArchivedLogs");
            _syncDelay = TimeSpan.FromSeconds(config.GetValue("syncDelaySeconds", 2.0));
            var seed = config["seed"];
            if (!string.IsNullOrEmpty(seed))
            {
                _store.Seed(JsonNode.Parse(File.ReadAllText(seed), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject());
                _log.LogInformation("Seeded from {Seed}: {Types}", seed, string.Join(", ", _store.Types.Select(t => t + "=" + _store.GetAll(t).Count)));
            }
            _rules = new Rules(_store);
            var mqConnection = config["mqConnection"];
            _notifier = new Notifier(log, () => (EntityStore.IdOf(LocalNode()) ?? Guid.Empty, _hostName),
                string.IsNullOrEmpty(mqConnection) ? null : new MessageQueue(mqConnection, log));
            _store.Changed += _notifier.OnChange;
        }

        private JsonObject LocalNode() =>
            _store.GetAll("servernodeconfiguration").FirstOrDefault(n =>
                n is JsonObject o && Filter.TryGetProperty(o, "hostName", out var h) &&
                string.Equals(h?.ToString(), _hostName, StringComparison.OrdinalIgnoreCase));

        public async Task Handle(HttpContext ctx)
        {
            var segments = ctx.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries);
            _log.LogInformation("{Method} {Path}{Query}", ctx.Request.Method, ctx.Request.Path, ctx.Request.QueryString);
            try
            {
                if (segments.Length > 0 && segments[0].Equals("qrs", StringComparison.OrdinalIgnoreCase))
                    await HandleQrs(ctx, segments.Skip(1).ToArray());
                else if (segments.Length == 3 && segments[0].Equals("tempcontent", StringComparison.OrdinalIgnoreCase) && ctx.Request.Method == "GET")
                    await Download(ctx, segments[1]);
                else
                    await Status(ctx, 404, "No such route");
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException)
            {
                await Status(ctx, 400, e.Message);
            }
        }

        private async Task HandleQrs(HttpContext ctx, string[] s)
        {
            var method = ctx.Request.Method;
            string At(int i) => i < s.Length ? s[i].ToLowerInvariant() : null;

            switch (At(0))
            {
                case null:
                    await Status(ctx, 404, "No such route");
                    return;
                case "about" when s.Length == 1:
                    await Json(ctx, 200, new JsonObject
                    {
                        ["buildVersion"] = "stand-in",
                        ["buildDate"] = "",
                        ["databaseProvider"] = "in-memory",
                        ["nodeType"] = 1,
                        ["sharedPersistence"] = false,
                        ["requiresBootstrap"] = false,
                        ["singleNodeOnly"] = false,
                        ["schemaPath"] = "About"
                    });
                    return;
                case "license":
                    // No licence is ever held here: every licence question is refused.
                    await Status(ctx, method == "GET" ? 404 : 403, "No license");
                    return;
                case "notification":
                    await Notification(ctx, s);
                    return;
                case "log" when method == "POST":
                    await Logs(ctx, s);
                    return;
                case "systemrule" when s.Length == 3 && At(1) == "sync" && At(2) == "linkednodes" && method == "GET":
                    await Json(ctx, 200, _rules.LinkedNodes(ctx.Request.Query["resourcetype"], ctx.Request.Query["resourceid"]));
                    return;
                case "systemrule" when s.Length == 3 && At(1) == "security" && At(2) == "evaluatebyid" && method == "POST":
                    await Json(ctx, 200, _rules.EvaluateSecurity((await Body(ctx)).AsObject(), Rules.UserOf(ctx.Request.Headers["X-Garvovex-User"])));
                    return;
                case "systemrule" when s.Length == 3 && At(1) == "generic" && At(2) == "evaluate" && method == "POST":
                    await Json(ctx, 200, _rules.EvaluateDistribution((await Body(ctx)).AsObject()));
                    return;
                case "userdirectoryconnector" when s.Length == 2 && At(1) == "syncuserdirectories" && method == "POST":
                    await SyncUserDirectories(ctx);
                    return;
                case "loadbalancing" when s.Length == 3 && At(1) == "validnodes" && At(2) == "extended" && method == "POST":
                    await Json(ctx, 200, new LoadBalancing(_store).ValidNodes((await Body(ctx)).AsObject()));
                    return;
                case "app" when s.Length == 4 && At(2) == "export" && method == "POST":
                    await Export(ctx, s[1], s[3]);
                    return;
            }
            await Entities(ctx, s);
        }

        /// <summary>`{type}[/{id}]`, `{type}/full`, `{type}/count`, `{type}/many`, `{type}/local[/full]`.</summary>
        private async Task Entities(HttpContext ctx, string[] s)
        {
            var parts = s.ToList();
            bool count = false, local = false, many = false;
            Guid? id = null;
            string Last() => parts.Count > 1 ? parts[^1].ToLowerInvariant() : null;
            // "/full" and the plain route both answer whole entities.
            if (Last() == "full") parts.RemoveAt(parts.Count - 1);
            if (Last() == "count") { count = true; parts.RemoveAt(parts.Count - 1); }
            if (parts.Count > 1 && Guid.TryParse(parts[^1], out var parsed)) { id = parsed; parts.RemoveAt(parts.Count - 1); }
            if (Last() == "many") { many = true; parts.RemoveAt(parts.Count - 1); }
            if (Last() == "local") { local = true; parts.RemoveAt(parts.Count - 1); }
            var type = EntityStore.NormalizeType(string.Join("/", parts));

            switch (ctx.Request.Method)
            {
                case "GET" when local:
                {
                    var node = LocalNode();
                    var nodeId = EntityStore.IdOf(node);
                    var found = type == "servernodeconfiguration"
                        ? node
                        : _store.GetAll(type).FirstOrDefault(e =>
                            Filter.TryGetProperty(e, "serverNodeConfiguration", out var n) && nodeId != null && EntityStore.IdOf(n) == nodeId);
                    if (found == null) await Status(ctx, 404, $"No local {type} for host {_hostName}");
                    else await Json(ctx, 200, found);
                    return;
                }
                case "GET" when id.HasValue:
                {
                    var found = _store.Get(type, id.Value);
                    if (found == null) await Status(ctx, 404, $"No {type} with id {id}");
                    else await Json(ctx, 200, found);
                    return;
                }
                case "GET":
                {
                    var filter = Filter.Parse(ctx.Request.Query["filter"]);
                    var items = _store.GetAll(type).Where(filter.Matches).ToList();
                    items = Order(items, ctx.Request.Query["orderby"]);
                    if (count) await Json(ctx, 200, new JsonObject { ["value"] = items.Count });
                    else await Json(ctx, 200, new JsonArray(items.Select(i => (JsonNode)i).ToArray()));
                    return;
                }
                case "POST" when !id.HasValue && !local:
                {
                    var body = await Body(ctx);
                    var inputs = many ? body.AsArray().Select(b => b.AsObject()).ToList() : new List<JsonObject> { body.AsObject() };
                    var created = new List<JsonObject>();
                    foreach (var input in inputs)
                    {
                        var entity = _store.Create(type, input);
                        if (entity == null)
                        {
                            await Status(ctx, 409, $"An entity with id {EntityStore.IdOf(input)} already exists");
                            return;
                        }
                        created.Add(entity);
                    }
                    await Json(ctx, 201, many ? new JsonArray(created.Select(c => (JsonNode)c).ToArray()) : created[0]);
                    return;
                }
                case "PUT" when id.HasValue:
                {
                    var updated = _store.Update(type, id.Value, (await Body(ctx)).AsObject());
                    if (updated == null) await Status(ctx, 404, $"No {type} with id {id}");
                    else await Json(ctx, 200, updated);
                    return;
                }
                case "DELETE" when id.HasValue:
                    if (_store.Delete(type, id.Value)) ctx.Response.StatusCode = 204;
                    else await Status(ctx, 404, $"No {type} with id {id}");
                    return;
            }
            await Status(ctx, 405, $"{ctx.Request.Method} is not served on this route");
        }

        /// <summary>`orderby=property [asc|desc]`.</summary>
        private static List<JsonObject> Order(List<JsonObject> items, string orderBy)
        {
            if (string.IsNullOrWhiteSpace(orderBy)) return items;
            var words = orderBy.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var path = words[0].Split('.');
            string Key(JsonObject o) => Filter.Resolve(o, path).FirstOrDefault()?.ToString() ?? "";
            bool descending = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            return (descending ? items.OrderByDescending(Key, StringComparer.OrdinalIgnoreCase) : items.OrderBy(Key, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// `POST notification?name=TYPE[&id=...]` (body: the callback URL), `DELETE
        /// notification?handle=`, and the message-queue subscriptions `POST notification/mq`
        /// (register), `POST notification/mq/{id}` (renew: does it exist), `DELETE
        /// notification/mq/{id}`. While a subscription exists, the changes it asks for go into the
        /// PostgreSQL message queue (see Notifier).
        /// </summary>
        private async Task Notification(HttpContext ctx, string[] s)
        {
            var method = ctx.Request.Method;
            if (s.Length == 1 && method == "POST")
            {
                string name = ctx.Request.Query["name"];
                if (string.IsNullOrEmpty(name)) { await Status(ctx, 400, "name is required"); return; }
                Guid? id = Guid.TryParse(ctx.Request.Query["id"], out var parsed) ? parsed : null;
                var text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
                var callback = text.TrimStart().StartsWith("\"") ? JsonNode.Parse(text).GetValue<string>() : text.Trim();
                var handle = _notifier.Register(name, id, callback);
                await Json(ctx, 200, JsonValue.Create(handle.ToString()));
                return;
            }
            if (s.Length == 1 && method == "DELETE")
            {
                if (Guid.TryParse(ctx.Request.Query["handle"], out var handle) && _notifier.Unregister(handle)) ctx.Response.StatusCode = 204;
                else await Status(ctx, 404, "No such notification handle");
                return;
            }
            if (s.Length >= 2 && s[1].Equals("mq", StringComparison.OrdinalIgnoreCase))
            {
                if (s.Length == 2 && method == "POST")
                {
                    var id = _notifier.AddSubscription((await Body(ctx)).AsObject());
                    await Json(ctx, 200, new JsonObject { ["value"] = id });
                    return;
                }
                if (s.Length == 3 && method == "POST")
                {
                    await Json(ctx, 200, new JsonObject { ["value"] = _notifier.SubscriptionExists(s[2]) });
                    return;
                }
                if (s.Length == 3 && method == "DELETE")
                {
                    if (_notifier.RemoveSubscription(s[2])) ctx.Response.StatusCode = 204;
                    else await Status(ctx, 404, "No such subscription");
                    return;
                }
            }
            await Status(ctx, 404, "No such route");
        }

        /// <summary>
        /// `POST log/rolled/{service}` (body: file names under {logRoot}/{service}) copies the
        /// files to the archive folder; `POST log/archive/folder/script` (body: a script log file
        /// name in the script log folder) copies it and answers its archived location.
        /// </summary>
        private async Task Logs(HttpContext ctx, string[] s)
        {
            if (s.Length == 3 && s[1].Equals("rolled", StringComparison.OrdinalIgnoreCase))
            {
                var service = s[2];
                var names = (await Body(ctx)).AsArray().Select(n => n?.ToString()).Where(n => !string.IsNullOrEmpty(n));
                int copied = 0;
                foreach (var name in names)
                {
                    var relative = name.Replace('\\', '/').TrimStart('/');
                    var source = Path.Combine(_logRoot, service, relative);
                    if (!File.Exists(source)) { _log.LogWarning("Rolled log {Source} not found", source); continue; }
                    var target = Path.Combine(_archiveFolder, _hostName, service, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(source, target, true);
                    copied++;
                }
                _log.LogInformation("Archived {Count} rolled {Service} log files", copied, service);
                ctx.Response.StatusCode = 204;
                return;
            }
            if (s.Length == 4 && s[1].Equals("archive", StringComparison.OrdinalIgnoreCase) &&
                s[2].Equals("folder", StringComparison.OrdinalIgnoreCase) && s[3].Equals("script", StringComparison.OrdinalIgnoreCase))
            {
                var body = await Body(ctx);
                var name = Path.GetFileName(body?.ToString() ?? "");
                var source = Path.Combine(_scriptLogFolder, name);
                if (name.Length == 0 || !File.Exists(source))
                {
                    // No file reference: the caller reports that nothing was archived.
                    _log.LogWarning("Script log {Source} not found", source);
                    await Json(ctx, 200, new JsonObject { ["id"] = Guid.Empty.ToString(), ["location"] = "", ["size"] = 0 });
                    return;
                }
                var target = Path.Combine(_archiveFolder, _hostName, "Script", name);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
                await Json(ctx, 200, new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["location"] = target,
                    ["size"] = new FileInfo(target).Length
                });
                return;
            }
            await Status(ctx, 404, "No such route");
        }

        /// <summary>
        /// Sets each user directory's sync to running (ExternalFetch, then DBStore) and, after
        /// the sync delay each, back to Idle; a configured and operational directory then gets
        /// a last successful end later than its start.
        /// </summary>
        private async Task SyncUserDirectories(HttpContext ctx)
        {
            var ids = (await Body(ctx)).AsArray().Select(i => Guid.TryParse(i?.ToString(), out var g) ? g : Guid.Empty).ToList();
            foreach (var id in ids)
            {
                var directory = _store.Get("userdirectory", id);
                if (directory == null) { _log.LogWarning("Sync of unknown user directory {Id}", id); continue; }
                bool works = Filter.Parse("configured eq true and operational eq true").Matches(directory);
                _store.Update("userdirectory", id, new JsonObject { ["syncStatus"] = 1, ["syncLastStarted"] = EntityStore.Now() });
                _ = Task.Run(async () =>
                {
                    await Task.Delay(_syncDelay);
                    _store.Update("userdirectory", id, new JsonObject { ["syncStatus"] = 2 });
                    await Task.Delay(_syncDelay);
                    var done = new JsonObject { ["syncStatus"] = 0 };
                    if (works) done["syncLastSuccessfulEnded"] = EntityStore.Now();
                    _store.Update("userdirectory", id, done);
                    _log.LogInformation("User directory {Id} synced ({Result})", id, works ? "success" : "not operational");
                });
            }
            ctx.Response.StatusCode = 204;
        }

        /// <summary>
        /// `POST app/{id}/export/{token}` makes an export file of the app (its stored JSON) and
        /// answers where to download it: `/tempcontent/{token}/{name}.qvf`.
        /// </summary>
        private async Task Export(HttpContext ctx, string appIdText, string tokenText)
        {
            if (!Guid.TryParse(appIdText, out var appId) || !Guid.TryParse(tokenText, out var token))
            {
                await Status(ctx, 400, "App id and export token must be Guids");
                return;
            }
            var app = _store.Get("app", appId);
            if (app == null) { await Status(ctx, 404, $"No app with id {appId}"); return; }
            var name = (Filter.TryGetProperty(app, "name", out var n) ? n?.ToString() : null) ?? appId.ToString();
            var fileName = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".qvf";
            lock (_exports) _exports[token] = (fileName, Encoding.UTF8.GetBytes(app.ToJsonString()));
            await Json(ctx, 200, new JsonObject
            {
                ["exportToken"] = token.ToString(),
                ["appId"] = appId.ToString(),
                ["downloadPath"] = $"/tempcontent/{token}/{Uri.EscapeDataString(fileName)}?serverNodeId={EntityStore.IdOf(LocalNode())}",
                ["exportScope"] = (string)ctx.Request.Query["exportScope"] ?? ""
            });
        }

        private async Task Download(HttpContext ctx, string tokenText)
        {
            (string FileName, byte[] Content) export = default;
            bool found;
            lock (_exports) found = Guid.TryParse(tokenText, out var token) && _exports.TryGetValue(token, out export);
            if (!found) { await Status(ctx, 404, "No such export"); return; }
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.Headers["Content-Disposition"] = $"attachment; filename=\"{export.FileName}\"";
            await ctx.Response.Body.WriteAsync(export.Content);
        }

        private static async Task<JsonNode> Body(HttpContext ctx)
        {
            var text = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException("A JSON body is required");
            return JsonNode.Parse(text);
        }

        private static async Task Json(HttpContext ctx, int status, JsonNode body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(body.ToJsonString(Wire));
        }

        private static Task Status(HttpContext ctx, int status, string message) =>
            Json(ctx, status, new JsonObject { ["message"] = message });
    }
}
