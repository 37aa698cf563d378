// Stand-in for the hybrid deployment service that the app distribution service (008) asks for its deployments,
// their service URLs and bearer tokens: deployments kept in memory as given (from the --deployments file or
// POST deployments), tokens issued per deployment and remembered so the tenant stand-in can check them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HybridDeployment
{
    public class DeploymentStore
    {
        public const int TokenLifetimeSeconds = 3600;

        private readonly object _lock = new object();
        private readonly List<JsonObject> _deployments = new List<JsonObject>();
        private readonly Dictionary<string, (string DeploymentId, DateTime Expires)> _tokens = new Dictionary<string, (string, DateTime)>();

        public void LoadFile(string path)
        {
            // The file may hold // comments.
            var array = JsonNode.Parse(File.ReadAllText(path), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }) as JsonArray
                        ?? throw new InvalidDataException($"{path}: expected a JSON array of deployments");
            foreach (var node in array)
            {
                var error = Add(node as JsonObject, out _);
                if (error != null) throw new InvalidDataException($"{path}: {error}");
            }
        }

        /// <summary>
        /// Adds a deployment; returns an error text, or null when it was added. A missing id gets a new GUID
        /// (008 reads deployment ids as GUIDs); serviceUrl must be an absolute URL.
        /// </summary>
        public string Add(JsonObject deployment, out JsonObject added)
        {
            added = null;
            if (deployment == null) return "a deployment must be a JSON object";

            var idNode = deployment["id"];
            if (idNode != null && (idNode.GetValueKind() != JsonValueKind.String || !Guid.TryParse((string)idNode, out _)))
                return $"deployment id {idNode.ToJsonString()} is not a GUID";

            var serviceUrl = deployment["serviceUrl"]?.GetValueKind() == JsonValueKind.String ? (string)deployment["serviceUrl"] : null;
            if (serviceUrl == null || !Uri.TryCreate(serviceUrl, UriKind.Absolute, out _))
                return $"deployment {idNode?.ToJsonString() ?? "without id"}: serviceUrl must be an absolute URL";

            var id = idNode == null ? Guid.NewGuid().ToString() : (string)idNode;
            deployment["id"] = id;

            lock (_lock)
            {
                if (Find(id) != null) return $"deployment {id} exists already";
                _deployments.Add(deployment);
            }

            added = deployment;
            return null;
        }

        public List<JsonObject> List(int? top)
        {
            lock (_lock)
            {
                return _deployments.Take(top ?? int.MaxValue).ToList();
            }
        }

        public JsonObject Get(string id)
        {
            lock (_lock)
            {
                return Find(id);
            }
        }

        /// <summary>
        /// Issues a new random bearer token for the deployment, valid for TokenLifetimeSeconds.
        /// </summary>
        public string IssueToken(string deploymentId)
        {
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (_lock)
            {
                _tokens[token] = ((string)Find(deploymentId)["id"], DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds));
            }
            return token;
        }

        /// <summary>
        /// The deployment a still valid token was issued for, or null.
        /// </summary>
        public JsonObject DeploymentOfToken(string token)
        {
            lock (_lock)
            {
                if (token == null || !_tokens.TryGetValue(token, out var issued) || issued.Expires <= DateTime.UtcNow) return null;
                return Find(issued.DeploymentId);
            }
        }

        private JsonObject Find(string id)
        {
            return _deployments.FirstOrDefault(d => string.Equals((string)d["id"], id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
