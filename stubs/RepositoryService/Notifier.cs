// Stand-in for the repository service: change notifications. Callers register a callback URL for
// a type (`POST notification?name=TYPE[&id=...]`); every add, update or delete of an entity of
// that type is POSTed to the URL as a JSON list of change infos. Also the message-queue
// subscriptions (`notification/mq`) the app distribution service registers and renews.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace RepositoryService
{
    public sealed class Notifier
    {
        private sealed class Registration
        {
            public string Type;
            public Guid? Id;
            public string Callback;
        }

        private readonly ConcurrentDictionary<Guid, Registration> _registrations = new ConcurrentDictionary<Guid, Registration>();
        private readonly ConcurrentDictionary<string, JsonObject> _mqSubscriptions = new ConcurrentDictionary<string, JsonObject>();
        private readonly Channel<(string Url, JsonArray Body)> _outbox = Channel.CreateUnbounded<(string, JsonArray)>();
        private readonly HttpClient _http;
        private readonly ILogger _log;
        private readonly Func<(Guid NodeId, string HostName)> _originator;

        public Notifier(ILogger log, Func<(Guid, string)> originator)
        {
            _log = log;
            _originator = originator;
            // The callers' notification endpoints use self-made certificates on this machine.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator };
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            Task.Run(SendLoop);
        }

        public Guid Register(string type, Guid? id, string callback)
        {
            var handle = Guid.NewGuid();
            _registrations[handle] = new Registration { Type = EntityStore.NormalizeType(type), Id = id, Callback = callback };
            _log.LogInformation("Notification {Handle} registered: {Type} -> {Callback}", handle, type, callback);
            return handle;
        }

        public bool Unregister(Guid handle) => _registrations.TryRemove(handle, out _);

        public void OnChange(EntityChange change)
        {
            var (nodeId, hostName) = _originator();
            var now = EntityStore.Now();
            var info = new JsonObject
            {
                ["changeType"] = (int)change.Kind,
                ["objectType"] = change.Type.Replace('/', '.'),
                ["objectID"] = change.Id.ToString(),
                ["changedProperties"] = new JsonArray(change.ChangedProperties.Select(p => (JsonNode)p).ToArray()),
                ["engineID"] = "",
                ["engineType"] = "",
                ["originatorNodeID"] = nodeId.ToString(),
                ["originatorHostName"] = hostName,
                ["originatorContextID"] = "",
                ["createdDate"] = now,
                ["modifiedDate"] = now
            };
            var type = change.Type.Replace('/', '.');
            foreach (var registration in _registrations.Values)
            {
                bool typeMatches = string.Equals(registration.Type.Replace('/', '.'), type, StringComparison.OrdinalIgnoreCase) ||
                                   (registration.Type == "task" && (type == "reloadtask" || type == "externalprogramtask" || type == "usersynctask"));
                if (!typeMatches) continue;
                if (registration.Id.HasValue && registration.Id.Value != change.Id) continue;
                _outbox.Writer.TryWrite((registration.Callback, new JsonArray(info.DeepClone())));
            }
        }

        private async Task SendLoop()
        {
            await foreach (var (url, body) in _outbox.Reader.ReadAllAsync())
            {
                try
                {
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsThisMachine(uri))
                    {
                        _log.LogWarning("Not sending a notification to {Url}: only addresses on this machine are called", url);
                        continue;
                    }
                    using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                    using var response = await _http.PostAsync(uri, content);
                    _log.LogInformation("Notified {Url}: {Status}", url, (int)response.StatusCode);
                }
                catch (Exception e)
                {
                    _log.LogWarning("Notification to {Url} failed: {Message}", url, e.Message);
                }
            }
        }

        private static bool IsThisMachine(Uri uri)
        {
            if (uri.IsLoopback) return true;
            if (string.Equals(uri.Host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)) return true;
            return IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip);
        }

        /// <summary>Adds a message-queue subscription and returns its id.</summary>
        public string AddSubscription(JsonObject subscription)
        {
            var id = Guid.NewGuid().ToString();
            _mqSubscriptions[id] = subscription;
            _log.LogInformation("MQ subscription {Id} added: {Subscription}", id, subscription.ToJsonString());
            return id;
        }

        public bool SubscriptionExists(string id) => _mqSubscriptions.ContainsKey(id);

        public bool RemoveSubscription(string id) => _mqSubscriptions.TryRemove(id, out _);
    }
}
