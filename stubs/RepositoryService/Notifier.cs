// Stand-in for the repository service: change notifications. Callers register a callback URL for
// a type (`POST notification?name=TYPE[&id=...]`); every add, update or delete of an entity of
// that type is POSTed to the URL as a JSON list of change infos. Also the message-queue
// subscriptions (`notification/mq`) the app distribution service registers and renews: a change of an
// entity that a subscription asks for (entityTypeName, filterChangeType, filterEntityId,
// filterChangedPropertyName) is written as a message of the subscription's topic into the PostgreSQL
// queue, when one is given.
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
        private readonly MessageQueue _queue;

        public Notifier(ILogger log, Func<(Guid, string)> originator, MessageQueue queue)
        {
            _log = log;
            _originator = originator;
            _queue = queue;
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
            WriteMessages(change);
        }

        /// <summary>One message per topic whose subscriptions ask for this change.</summary>
        private void WriteMessages(EntityChange change)
        {
            if (_queue == null) return;
            var topics = _mqSubscriptions.Values.Where(s => SubscriptionMatches(s, change))
                .Select(s => s["topic"]?.ToString()).Where(t => !string.IsNullOrEmpty(t)).Distinct();
            foreach (var topic in topics)
            {
                var payload = new JsonObject
                {
                    ["entityId"] = change.Id.ToString(),
                    ["changeType"] = change.Kind.ToString(),
                    ["entityChangedProperties"] = new JsonArray(change.ChangedProperties.Select(p => (JsonNode)p).ToArray())
                };
                try
                {
                    _queue.Write(topic, payload);
                }
                catch (Exception e)
                {
                    _log.LogError("MQ message {Topic} for {Id} not written: {Message}", topic, change.Id, e.Message);
                }
            }
        }

        private static bool SubscriptionMatches(JsonObject subscription, EntityChange change)
        {
            string Field(string name) => Filter.TryGetProperty(subscription, name, out var v) && v != null ? v.ToString() : null;
            if (!string.Equals(Field("entityTypeName"), change.Type, StringComparison.OrdinalIgnoreCase)) return false;
            // A change type filter is the number or the name of the change kind; 0 (undefined) or none is any.
            var changeType = Field("filterChangeType");
            if (!string.IsNullOrEmpty(changeType) && changeType != "0" && !string.Equals(changeType, "Undefined", StringComparison.OrdinalIgnoreCase) &&
                changeType != ((int)change.Kind).ToString() && !string.Equals(changeType, change.Kind.ToString(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (Guid.TryParse(Field("filterEntityId"), out var entityId) && entityId != Guid.Empty && entityId != change.Id) return false;
            var property = Field("filterChangedPropertyName");
            return string.IsNullOrEmpty(property) || change.ChangedProperties.Contains(property, StringComparer.OrdinalIgnoreCase);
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
