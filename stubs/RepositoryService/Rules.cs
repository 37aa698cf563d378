// Stand-in for the repository service: a plain evaluation of the `systemrule` entities kept in the
// store. A rule applies when it is not disabled, its category fits (Security, Sync, Distribution),
// its resourceFilter names the resource ("App_<id>" or "App_*", comma-separated) and its `rule`
// text, written as a filter expression, matches the subject (the user, the node or the
// deployment); an empty rule matches every subject. `actions` is the bit mask of privileges it
// grants.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RepositoryService
{
    public sealed class Rules
    {
        private static readonly Dictionary<string, long> Actions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
        {
            ["None"] = 0, ["Create"] = 1, ["Read"] = 2, ["Update"] = 4, ["Delete"] = 8, ["Export"] = 16,
            ["Publish"] = 32, ["ChangeOwner"] = 64, ["ChangeRole"] = 128, ["ExportData"] = 256,
            ["OfflineAccess"] = 512, ["Distribute"] = 1024, ["Duplicate"] = 2048
        };

        private readonly EntityStore _store;

        public Rules(EntityStore store) { _store = store; }

        private static string Str(JsonNode o, string name) =>
            o is JsonObject obj && Filter.TryGetProperty(obj, name, out var v) && v != null ? v.ToString() : null;

        private IEnumerable<JsonObject> RulesOf(string category) =>
            _store.GetAll("systemrule").Where(r =>
                string.Equals(Str(r, "category"), category, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(Str(r, "disabled"), "true", StringComparison.OrdinalIgnoreCase));

        private static bool ResourceMatches(JsonObject rule, string resourceType, string resourceId)
        {
            var patterns = (Str(rule, "resourceFilter") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return patterns.Any(p =>
                string.Equals(p, resourceType + "_*", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p, resourceType + "_" + resourceId, StringComparison.OrdinalIgnoreCase));
        }

        private static bool SubjectMatches(JsonObject rule, JsonNode subject)
        {
            var text = Str(rule, "rule");
            return string.IsNullOrWhiteSpace(text) || Filter.Parse(text).Matches(subject);
        }

        private static long ActionsOf(JsonObject rule) => long.TryParse(Str(rule, "actions"), out var a) ? a : 0;

        private long Granted(string category, string resourceType, string resourceId, JsonNode subject) =>
            RulesOf(category)
                .Where(r => ResourceMatches(r, resourceType, resourceId) && SubjectMatches(r, subject))
                .Aggregate(0L, (mask, r) => mask | ActionsOf(r));

        /// <summary>A privilege as the caller wrote it: a number (the bit) or a name.</summary>
        private static long Bit(JsonNode token, Func<long, long> numberToBit)
        {
            if (token is JsonValue v && v.GetValueKind() == JsonValueKind.Number) return numberToBit(v.GetValue<long>());
            return Actions.TryGetValue(token?.ToString() ?? "", out var bit) ? bit : 0;
        }

        /// <summary>The user of a request, from the header "UserDirectory=X; UserId=Y".</summary>
        public static JsonObject UserOf(string header)
        {
            var user = new JsonObject { ["userDirectory"] = "", ["userId"] = "" };
            foreach (var part in (header ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=', 2, StringSplitOptions.TrimEntries);
                if (kv.Length != 2) continue;
                if (kv[0].Equals("UserDirectory", StringComparison.OrdinalIgnoreCase)) user["userDirectory"] = kv[1];
                if (kv[0].Equals("UserId", StringComparison.OrdinalIgnoreCase)) user["userId"] = kv[1];
            }
            return user;
        }

        /// <summary>
        /// `systemrule/security/evaluatebyid`: for each resource, the requested privileges that
        /// the user's Security rules grant.
        /// </summary>
        public JsonArray EvaluateSecurity(JsonObject request, JsonObject user)
        {
            Filter.TryGetProperty(request, "resources", out var resources);
            Filter.TryGetProperty(request, "privileges", out var privileges);
            var result = new JsonArray();
            foreach (var resource in (resources as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var type = Str(resource, "resourceType");
                var id = Str(resource, "resourceId");
                var granted = Granted("Security", type, id, user);
                var allowed = (privileges as JsonArray ?? new JsonArray())
                    .Where(p => { var bit = Bit(p, n => n); return bit != 0 && (granted & bit) == bit; })
                    .Select(p => p?.DeepClone()).ToArray();
                result.Add(new JsonObject
                {
                    ["resourceId"] = id,
                    ["resourceType"] = type,
                    ["privileges"] = new JsonArray(allowed)
                });
            }
            return result;
        }

        /// <summary>
        /// `systemrule/generic/evaluate`: for each subject (e.g. a deployment), which hosted
        /// resources it gets with which of the requested privileges, by the Distribution rules.
        /// </summary>
        public JsonArray EvaluateDistribution(JsonObject request)
        {
            Filter.TryGetProperty(request, "subjects", out var subjects);
            Filter.TryGetProperty(request, "hostedResources", out var hosted);
            Filter.TryGetProperty(request, "privileges", out var privileges);
            var result = new JsonArray();
            foreach (var subject in (subjects as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                // The rule is read against the subject's own fields and its authorization properties.
                var view = new JsonObject
                {
                    ["resourceType"] = Str(subject, "resourceType"),
                    ["evaluationId"] = Str(subject, "evaluationId")
                };
                if (Filter.TryGetProperty(subject, "authorizationProperties", out var props) && props is JsonObject po)
                    foreach (var p in po) view[p.Key] = p.Value?.DeepClone();

                var perType = new JsonArray();
                foreach (var group in (hosted as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var type = Str(group, "resourceType");
                    Filter.TryGetProperty(group, "ids", out var ids);
                    var resources = new JsonArray();
                    foreach (var id in (ids as JsonArray ?? new JsonArray()).Select(i => i?.ToString()))
                    {
                        var granted = Granted("Distribution", type, id, view);
                        // Numbers here are the distribution privileges, in which 1 is Distribute.
                        var allowed = (privileges as JsonArray ?? new JsonArray())
                            .Where(p => { var bit = Bit(p, n => n == 1 ? Actions["Distribute"] : 0); return bit != 0 && (granted & bit) == bit; })
                            .Select(p => p?.DeepClone()).ToArray();
                        resources.Add(new JsonObject { ["id"] = id, ["privileges"] = new JsonArray(allowed) });
                    }
                    perType.Add(new JsonObject { ["resourceType"] = type, ["resources"] = resources });
                }
                result.Add(new JsonObject { ["evaluationId"] = Str(subject, "evaluationId"), ["result"] = perType });
            }
            return result;
        }

        /// <summary>
        /// `systemrule/sync/linkednodes`: the ids of the server nodes that the Sync rules link to
        /// the resource.
        /// </summary>
        public JsonArray LinkedNodes(string resourceType, string resourceId)
        {
            var rules = RulesOf("Sync").Where(r => ResourceMatches(r, resourceType, resourceId)).ToList();
            var nodes = _store.GetAll("servernodeconfiguration")
                .Where(node => rules.Any(r => SubjectMatches(r, node)))
                .Select(node => (JsonNode)EntityStore.IdOf(node).ToString());
            return new JsonArray(nodes.ToArray());
        }
    }
}
