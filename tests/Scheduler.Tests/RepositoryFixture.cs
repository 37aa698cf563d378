/*
 * Serves an in-memory repository over HTTPS so the scheduler under test can read its configuration
 * and write its records. The constructor seeds a server node with cluster, scheduler, engine and
 * repository services, binds the certificate, starts the listener and hands the accept loop to a
 * background task. Serve passes each request to Answer, which splits the path into a type and its
 * remaining segments and records the request in Requests. Handle then reads or changes _store, a
 * map from type to id to entity. Every stored entity goes through Stamp, and POST and PUT bodies
 * are also queued in Writes for tests to inspect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Garvovex.Sense.Communication.Security;
using Newtonsoft.Json.Linq;

namespace Scheduler.Tests
{
    /// <summary>
    /// A small in-memory repository on https://localhost:14242/qrs for the tests (4242 is left to the repository stand-in) (HttpListener, certificate
    /// bound the way the scheduler binds its own): GET|POST|PUT|DELETE {type}[/{id}], {type}/local, /full,
    /// ?filter=PATH eq VALUE, about, notification registration. It records every request.
    /// </summary>
    public sealed class RepositoryFixture : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Lower-case type name to entities keyed by id. It is concurrent because requests are
        /// answered on the listener task while tests read and add from their own threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JObject>> _store =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, JObject>>();

        public RepositoryFixture()
        {
            // Entity stores this same object, so setting serviceCluster on it afterwards still
            // changes the stored node.
            var node = Entity("servernodeconfiguration", new JObject
            {
                ["name"] = "localhost", ["hostName"] = "localhost", ["isCentral"] = true, ["engineEnabled"] = true,
                ["schedulerEnabled"] = true, ["temporaryfilepath"] = Path.GetTempPath(), ["roles"] = new JArray(),
                ["customProperties"] = new JArray(), ["tags"] = new JArray()
            });
            var cluster = Entity("servicecluster", new JObject { ["name"] = "ServiceCluster", ["settings"] = new JObject { ["persistenceMode"] = 0 } });
            node["serviceCluster"] = new JObject { ["id"] = cluster["id"], ["name"] = "ServiceCluster" };
            var verbosity = new JObject();
            // Sets every log verbosity entry to 4 for the scheduler service settings.
            foreach (var name in new[] { "AuditActivity", "AuditSecurity", "Service", "Application", "Audit", "Performance", "Security", "System", "TaskExecution" })
            {
                verbosity["logVerbosity" + name] = 4;
            }
            // Services refer to the node by id only, which is what the local lookup in Handle
            // matches on.
            Entity("schedulerservice", new JObject
            {
                ["serverNodeConfiguration"] = Reference(node),
                ["settings"] = Stamp(new JObject { ["schedulerServiceType"] = 2, ["maxConcurrentEngines"] = 4, ["engineTimeout"] = 30, ["logVerbosity"] = Stamp(verbosity) })
            });
            Entity("engineservice", new JObject { ["serverNodeConfiguration"] = Reference(node), ["settings"] = Stamp(new JObject { ["listenerPorts"] = new JArray(EngineFixture.Port) }) });
            Entity("repositoryservice", new JObject { ["serverNodeConfiguration"] = Reference(node) });
            // Kept so that {type}/local requests can find the node and its services.
            NodeId = (string)node["id"];

            // The certificate has to be bound to the port before the HTTPS prefix can serve.
            new CertSetup().InstallSSLIfNotPresent(Port);
            _listener.Prefixes.Add($"https://+:{Port}/qrs/");
            _listener.Start();
            // The accept loop runs in the background, so the constructor returns as soon as the
            // listener has started.
            Task.Run(Serve);
        }

        public const int Port = 14242;

        public static Uri Uri => new Uri($"https://localhost:{Port}/qrs");

        public string NodeId { get; }

        /// <summary>
        /// One line per request: the method, the type and remaining segments joined by slashes, and
        /// the raw query.
        /// </summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        /// <summary>The bodies sent with POST and PUT, by entity type.</summary>
        public ConcurrentQueue<(string Type, JObject Body)> Writes { get; } = new ConcurrentQueue<(string, JObject)>();

        /// <summary>
        /// Keeps an existing id and otherwise creates one. The audit fields are overwritten each
        /// time, with a fixed date.
        /// </summary>
        private static JObject Stamp(JObject o)
        {
            o["id"] = o["id"] ?? Guid.NewGuid().ToString();
            o["modifiedByUserName"] = "INTERNAL\\sa_repository";
            o["createdDate"] = o["modifiedDate"] = "2026-01-01T00:00:00Z";
            return o;
        }

        private static JObject Reference(JObject o) => new JObject { ["id"] = o["id"] };

        /// <summary>Stores an entity as the repository would (id and audit fields set).</summary>
        public JObject Entity(string type, JObject o)
        {
            Stamp(o);
            // Stores by id, so an entity with an existing id replaces the old one whole. A PUT
            // with only some fields keeps only those fields plus the stamp.
            _store.GetOrAdd(type, _ => new ConcurrentDictionary<string, JObject>())[(string)o["id"]] = o;
            return o;
        }

        private async Task Serve()
        {
            // GetContextAsync throws once the listener is closed, and the catch returns, which
            // ends the loop.
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    // An exception while answering aborts only that response, and the loop goes on
                    // to the next request.
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            // leaveOpen is true, so the request stream is left for the listener to close.
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8, false, 4096, true)) body = reader.ReadToEnd();
            // The type may span segments ("executionresult/detail"); it ends at an id, "local" or "full".
            var segments = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(p => p.ToLowerInvariant()).ToList();
            var typeLength = segments.TakeWhile(p => !Guid.TryParse(p, out _) && p != "local" && p != "full").Count();
            // With no segments, the empty type is filtered out and parts is empty, which Handle
            // answers with 404.
            var parts = new[] { string.Join("/", segments.Take(typeLength)) }.Concat(segments.Skip(typeLength)).Where(p => p.Length > 0).ToList();
            Requests.Enqueue(request.HttpMethod + " " + string.Join("/", parts) + request.Url.Query);
            var (status, answer) = Handle(request.HttpMethod, parts, request.QueryString["filter"], body);
            // A null answer writes an empty body with a Content-Length of 0.
            var bytes = Encoding.UTF8.GetBytes(answer?.ToString(Newtonsoft.Json.Formatting.None) ?? string.Empty);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, JToken) Handle(string method, List<string> parts, string filter, string body)
        {
            if (parts.Count == 0) return (404, null);
            // The fixed routes are answered before the store is touched. For the script-log
            // archive, a body that is not JSON throws, and Serve aborts that response.
            if (parts[0] == "about") return (200, new JObject { ["buildVersion"] = "test" });
            // Unlicensed, as the repository stand-in always answers.
            if (parts[0] == "license") return (404, null);
            if (parts[0] == "notification") return method == "POST" ? (201, (JToken)Guid.NewGuid().ToString()) : (204, null);
            if (parts[0] == "log/archive/folder/script") return (201, new JObject { ["id"] = Guid.NewGuid(), ["location"] = JToken.Parse(body), ["size"] = 0 });
            // "task" answers with the tasks of every kind, as the repository's task endpoint does.
            var entities = parts[0] == "task"
                ? new ConcurrentDictionary<string, JObject>(new[] { "reloadtask", "externalprogramtask", "usersynctask" }
                    .SelectMany(t => _store.GetOrAdd(t, _ => new ConcurrentDictionary<string, JObject>())))
                : _store.GetOrAdd(parts[0], _ => new ConcurrentDictionary<string, JObject>());
            // "full" is dropped, so {type}/full and {type}/{id}/full answer like the plain paths.
            // The merged "task" view above is a new dictionary, so a DELETE through "task" leaves
            // the per-kind stores unchanged.
            var rest = parts.Skip(1).Where(p => p != "full").ToList();
            switch (method)
            {
                case "GET":
                    if (rest.FirstOrDefault() == "local")
                    {
                        // Matches the node by its own id or a service by its node reference. For
                        // example, servernodeconfiguration/local returns the node and
                        // schedulerservice/local returns the scheduler service.
                        var local = entities.Values.FirstOrDefault(e => (string)e["id"] == NodeId || (string)e.SelectToken("serverNodeConfiguration.id") == NodeId);
                        return local == null ? (404, null) : (200, local);
                    }
                    if (rest.Count > 0) return entities.TryGetValue(rest[0], out var one) ? (200, one) : (404, (JToken)null);
                    var all = entities.Values.AsEnumerable();
                    // Only a single "PATH eq VALUE" condition is understood; any other filter is
                    // ignored and every entity is returned. Example: "operational.id eq 'x'"
                    // compares the value at operational.id with x, without the quotes and ignoring
                    // case.
                    var condition = filter?.Split(new[] { " eq " }, StringSplitOptions.None);
                    if (condition?.Length == 2)
                    {
                        all = all.Where(e => string.Equals(ValueAt(e, condition[0]), condition[1].Trim('\''), StringComparison.OrdinalIgnoreCase));
                    }
                    return (200, new JArray(all));
                case "POST":
                case "PUT":
                    // An empty body counts as {}, and an id in the path replaces any id in the
                    // body.
                    var o = JObject.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
                    if (rest.Count > 0) o["id"] = rest[0];
                    // The clone is taken before Entity stamps the object, so Writes holds the
                    // fields as they were sent.
                    Writes.Enqueue((parts[0], (JObject)o.DeepClone()));
                    // POST answers 201 and PUT answers 200, both with the stored, stamped entity.
                    return (method == "POST" ? 201 : 200, Entity(parts[0], o));
                case "DELETE":
                    // Deleting an unknown id, or sending no id, still answers 204.
                    if (rest.Count > 0) entities.TryRemove(rest[0], out _);
                    return (204, null);
            }
            // Any other method gets 405.
            return (405, null);
        }

        private static string ValueAt(JToken token, string path)
        {
            // Each step of the dotted path is looked up ignoring case. A missing step or a
            // non-object yields null, which matches no filter value.
            foreach (var name in path.Split('.'))
            {
                token = (token as JObject)?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
            }
            // Booleans come out as "True" or "False", which the case-insensitive compare in Handle
            // still matches against "true".
            return token?.ToString();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends Serve.
            _listener.Close();
        }
    }
}
