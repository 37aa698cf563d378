// Stand-in for the repository service: the engines a proxy may send a user to
// (`POST loadbalancing/validnodes/extended`). The virtual proxy is found by its prefix among the
// proxy service's virtual proxies; its load balancing server nodes that run an engine are the
// answer, each with the first listener port of its engine service. The hub (app id empty) or an
// enabled app gets them; an app that is not enabled gets AppNotEnabled; an unknown app or prefix
// gets BadRequest. Result codes are sent by name.
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace RepositoryService
{
    public sealed class LoadBalancing
    {
        private readonly EntityStore _store;

        public LoadBalancing(EntityStore store) { _store = store; }

        private static JsonNode Prop(JsonNode o, string name) =>
            o is JsonObject obj && Filter.TryGetProperty(obj, name, out var v) ? v : null;

        private static bool IsTrue(JsonNode o, string name) =>
            string.Equals(Prop(o, name)?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

        public JsonObject ValidNodes(JsonObject request)
        {
            var appId = Guid.TryParse(Prop(request, "appID")?.ToString(), out var a) ? a : Guid.Empty;
            var prefix = Prop(request, "proxyPrefix")?.ToString() ?? "";
            var proxyId = Guid.TryParse(Prop(request, "proxyID")?.ToString(), out var p) ? p : Guid.Empty;
            JsonObject Result(string code, JsonArray nodes = null) =>
                new JsonObject { ["appID"] = appId.ToString(), ["nodes"] = nodes ?? new JsonArray(), ["loadBalancingResultCode"] = code };

            var proxyService = _store.Get("proxyservice", proxyId);
            var linked = (Prop(Prop(proxyService, "settings"), "virtualProxies") as JsonArray)?.Select(EntityStore.IdOf).ToList();
            var virtualProxy = _store.GetAll("virtualproxyconfig").FirstOrDefault(v =>
                string.Equals(Prop(v, "prefix")?.ToString() ?? "", prefix, StringComparison.OrdinalIgnoreCase)
                && (linked == null || linked.Contains(EntityStore.IdOf(v))));
            if (virtualProxy == null) return Result("BadRequest");

            if (appId != Guid.Empty)
            {
                var app = _store.Get("app", appId);
                if (app == null) return Result("BadRequest");
                if (Prop(app, "enabled") != null && !IsTrue(app, "enabled")) return Result("AppNotEnabled");
            }

            var nodes = new JsonArray();
            foreach (var id in (Prop(virtualProxy, "loadBalancingServerNodes") as JsonArray ?? new JsonArray()).Select(EntityStore.IdOf))
            {
                var node = id.HasValue ? _store.Get("servernodeconfiguration", id.Value) : null;
                if (node == null || !IsTrue(node, "engineEnabled")) continue;
                var engine = _store.GetAll("engineservice").FirstOrDefault(e => EntityStore.IdOf(Prop(e, "serverNodeConfiguration")) == id);
                var port = (Prop(Prop(engine, "settings"), "listenerPorts") as JsonArray)?.FirstOrDefault()?.GetValue<int>() ?? 4747;
                nodes.Add(new JsonObject { ["nodeId"] = id.Value.ToString(), ["hostName"] = Prop(node, "hostName")?.ToString(), ["enginePort"] = port });
            }
            return Result("AppAssigned", nodes);
        }
    }
}
