// Stand-in for the repository service: the in-memory entity store. Entities are JSON objects kept
// by type (the model's lower-case name, e.g. "reloadtask", "executionresult/detail") and id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace RepositoryService
{
    public enum ChangeKind
    {
        // The numbers are those of the callers' ChangeType enum.
        Add = 1,
        Update = 2,
        Delete = 3
    }

    public sealed class EntityChange
    {
        public string Type;
        public Guid Id;
        public ChangeKind Kind;
        public string[] ChangedProperties;
    }

    public sealed class EntityStore
    {
        /// <summary>
        /// Types that are views over other types: "task" is every reload, external program and
        /// user sync task, each with its taskType number.
        /// </summary>
        private static readonly Dictionary<string, (string Type, int TaskType)[]> Views = new Dictionary<string, (string, int)[]>
        {
            ["task"] = new[] { ("reloadtask", 0), ("externalprogramtask", 1), ("usersynctask", 2) }
        };

        private const int ExpandDepth = 4;

        private readonly object _lock = new object();
        private readonly Dictionary<string, List<JsonObject>> _byType = new Dictionary<string, List<JsonObject>>();
        private readonly Dictionary<Guid, (string Type, JsonObject Entity)> _byId = new Dictionary<Guid, (string, JsonObject)>();

        public event Action<EntityChange> Changed;

        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        public static string NormalizeType(string type) => type.Trim('/').ToLowerInvariant();

        public static Guid? IdOf(JsonNode node)
        {
            if (node is JsonObject o && Filter.TryGetProperty(o, "id", out var v) && v is JsonValue &&
                Guid.TryParse(v.ToString(), out var id) && id != Guid.Empty)
                return id;
            return null;
        }

        /// <summary>Loads a seed object: type name -> array of entities, each with an id.</summary>
        public void Seed(JsonObject seed)
        {
            lock (_lock)
            {
                foreach (var pair in seed)
                {
                    var type = NormalizeType(pair.Key);
                    foreach (var item in pair.Value?.AsArray() ?? new JsonArray())
                    {
                        var entity = item.DeepClone().AsObject();
                        var id = IdOf(entity) ?? throw new InvalidOperationException($"Seed entity of type {type} has no id");
                        entity["id"] = id.ToString();
                        List(type).Add(entity);
                        _byId[id] = (type, entity);
                    }
                }
            }
        }

        public IEnumerable<string> Types
        {
            get { lock (_lock) return _byType.Keys.ToList(); }
        }

        private List<JsonObject> List(string type)
        {
            if (!_byType.TryGetValue(type, out var list)) _byType[type] = list = new List<JsonObject>();
            return list;
        }

        /// <summary>All entities of a type, with references to other stored entities filled in.</summary>
        public List<JsonObject> GetAll(string type)
        {
            lock (_lock)
            {
                if (Views.TryGetValue(type, out var parts))
                {
                    var result = new List<JsonObject>();
                    foreach (var part in parts)
                    {
                        foreach (var e in List(part.Type))
                        {
                            var expanded = Expand(e);
                            if (!Filter.TryGetProperty(expanded, "taskType", out _)) expanded["taskType"] = part.TaskType;
                            result.Add(expanded);
                        }
                    }
                    return result;
                }
                return List(type).Select(Expand).ToList();
            }
        }

        public JsonObject Get(string type, Guid id)
        {
            return GetAll(type).FirstOrDefault(e => IdOf(e) == id);
        }

        /// <summary>The stored entity with this id, whatever its type.</summary>
        public (string Type, JsonObject Entity)? Find(Guid id)
        {
            lock (_lock)
            {
                return _byId.TryGetValue(id, out var found) ? (found.Type, Expand(found.Entity)) : null;
            }
        }

        /// <summary>
        /// Adds an entity. An empty or missing id gets a new one; an id already taken is a conflict
        /// (null is returned).
        /// </summary>
        public JsonObject Create(string type, JsonObject body)
        {
            JsonObject stored;
            Guid id;
            lock (_lock)
            {
                id = IdOf(body) ?? Guid.NewGuid();
                if (_byId.ContainsKey(id)) return null;
                // The id leads, then the body's own properties.
                stored = new JsonObject { ["id"] = id.ToString() };
                foreach (var pair in body.DeepClone().AsObject().ToList())
                {
                    if (string.Equals(pair.Key, "id", StringComparison.OrdinalIgnoreCase)) continue;
                    stored[pair.Key] = pair.Value?.DeepClone();
                }
                var now = Now();
                if (!Filter.TryGetProperty(stored, "createdDate", out var created) || IsMinDate(created))
                {
                    RemoveProperty(stored, "createdDate");
                    stored["createdDate"] = now;
                }
                RemoveProperty(stored, "modifiedDate");
                stored["modifiedDate"] = now;
                List(type).Add(stored);
                _byId[id] = (type, stored);
            }
            Changed?.Invoke(new EntityChange { Type = type, Id = id, Kind = ChangeKind.Add, ChangedProperties = new string[0] });
            return Get(type, id);
        }

        /// <summary>
        /// Replaces the given top-level properties of a stored entity and keeps the others. Returns
        /// null when there is no such entity of that type.
        /// </summary>
        public JsonObject Update(string type, Guid id, JsonObject body)
        {
            var changed = new List<string>();
            lock (_lock)
            {
                var stored = StoredOf(type, id);
                if (stored == null) return null;
                foreach (var pair in body)
                {
                    if (string.Equals(pair.Key, "id", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(pair.Key, "modifiedDate", StringComparison.OrdinalIgnoreCase))
                        continue;
                    Filter.TryGetProperty(stored, pair.Key, out var old);
                    var oldText = old?.ToJsonString();
                    var newText = pair.Value?.ToJsonString();
                    if (oldText == newText) continue;
                    RemoveProperty(stored, pair.Key);
                    stored[pair.Key] = pair.Value?.DeepClone();
                    changed.Add(pair.Key);
                }
                RemoveProperty(stored, "modifiedDate");
                stored["modifiedDate"] = Now();
                type = _byId[id].Type;
            }
            Changed?.Invoke(new EntityChange { Type = type, Id = id, Kind = ChangeKind.Update, ChangedProperties = changed.ToArray() });
            return Get(type, id);
        }

        public bool Delete(string type, Guid id)
        {
            lock (_lock)
            {
                var stored = StoredOf(type, id);
                if (stored == null) return false;
                type = _byId[id].Type;
                List(type).Remove(stored);
                _byId.Remove(id);
            }
            Changed?.Invoke(new EntityChange { Type = type, Id = id, Kind = ChangeKind.Delete, ChangedProperties = new string[0] });
            return true;
        }

        /// <summary>The stored (not copied) entity, looked up through views too.</summary>
        private JsonObject StoredOf(string type, Guid id)
        {
            if (!_byId.TryGetValue(id, out var found)) return null;
            if (found.Type == type) return found.Entity;
            if (Views.TryGetValue(type, out var parts) && parts.Any(p => p.Type == found.Type)) return found.Entity;
            return null;
        }

        private static bool IsMinDate(JsonNode value)
        {
            var text = value?.ToString();
            return string.IsNullOrEmpty(text) || text.StartsWith("0001-") || text.StartsWith("1753-");
        }

        private static void RemoveProperty(JsonObject o, string name)
        {
            foreach (var key in o.Select(p => p.Key).Where(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)).ToList())
                o.Remove(key);
        }

        /// <summary>
        /// A copy of the entity in which every nested object whose id is a stored entity is
        /// replaced by that entity (to a few levels, never looping back).
        /// </summary>
        private JsonObject Expand(JsonObject entity)
        {
            var visited = new HashSet<Guid>();
            var id = IdOf(entity);
            if (id.HasValue) visited.Add(id.Value);
            return (JsonObject)ExpandNode(entity, ExpandDepth, visited);
        }

        private JsonNode ExpandNode(JsonNode node, int depth, HashSet<Guid> visited)
        {
            switch (node)
            {
                case JsonObject o:
                    var copy = new JsonObject();
                    foreach (var pair in o)
                        copy[pair.Key] = ExpandChild(pair.Value, depth, visited);
                    return copy;
                case JsonArray a:
                    var array = new JsonArray();
                    foreach (var item in a) array.Add(ExpandChild(item, depth, visited));
                    return array;
                default:
                    return node?.DeepClone();
            }
        }

        private JsonNode ExpandChild(JsonNode child, int depth, HashSet<Guid> visited)
        {
            if (child is JsonObject o && depth > 0)
            {
                var id = IdOf(o);
                if (id.HasValue && !visited.Contains(id.Value) && _byId.TryGetValue(id.Value, out var target))
                {
                    visited.Add(id.Value);
                    var expanded = ExpandNode(target.Entity, depth - 1, visited);
                    visited.Remove(id.Value);
                    return expanded;
                }
            }
            return child is JsonObject || child is JsonArray ? ExpandNode(child, depth, visited) : child?.DeepClone();
        }
    }
}
