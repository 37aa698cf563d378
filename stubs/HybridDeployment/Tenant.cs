// Stand-in for a cloud tenant at a deployment's serviceUrl, as the app distribution service (008) uses it:
// the state of one tenant kept in memory - collections and their items, catalog items, tus temp-content
// uploads and imported apps - so that the routes can serve it and a test or a user can look at what came in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace HybridDeployment
{
    public class Tenant
    {
        public readonly object Lock = new object();
        public readonly List<Collection> Collections = new List<Collection>();
        public readonly List<JsonObject> Items = new List<JsonObject>();
        public readonly Dictionary<string, TempFile> Files = new Dictionary<string, TempFile>();
        public readonly List<ImportedApp> Apps = new List<ImportedApp>();

        public Collection FindCollection(string id) => Collections.FirstOrDefault(c => c.Id == id);

        public JsonObject FindItem(string id) => Items.FirstOrDefault(i => (string)i["id"] == id);

        /// <summary>
        /// Imports an app from its bytes. The tenant cannot open an app file; when the bytes are a JSON object
        /// its "id", "name", "description" and "owner" are read as the app's source id and attributes.
        /// With mode "autoreplace" an app of the same source id is replaced and keeps its tenant id;
        /// otherwise (or with no source id) a new app is made.
        /// </summary>
        public ImportedApp Import(byte[] content, string mode, string fileId, string fileName)
        {
            JsonObject source = null;
            try { source = JsonNode.Parse(content) as JsonObject; } catch (Exception) { }

            var sourceId = source?["id"] is JsonValue idValue ? idValue.ToString() : null;
            var owner = source?["owner"] is JsonObject ownerObject ? ownerObject["name"] : source?["owner"];
            var now = DateTime.UtcNow;

            lock (Lock)
            {
                var app = mode == "autoreplace" && sourceId != null ? Apps.FirstOrDefault(a => a.SourceId == sourceId) : null;
                if (app == null)
                {
                    app = new ImportedApp { Id = Guid.NewGuid().ToString(), SourceId = sourceId, CreatedDate = now };
                    Apps.Add(app);
                }

                app.Name = (source?["name"] as JsonValue)?.ToString() ?? fileName ?? "app " + app.Id;
                app.Description = (source?["description"] as JsonValue)?.ToString();
                app.Owner = (owner as JsonValue)?.ToString();
                app.ModifiedDate = now;
                app.Mode = mode;
                app.FileId = fileId;
                app.Size = content.Length;
                app.Sha256 = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
                app.Imports++;
                app.Content = content;
                return app;
            }
        }
    }

    public class Collection
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string CreatedAt { get; set; }
        public string TenantId { get; set; }
        public List<string> ItemIds { get; } = new List<string>();

        public JsonObject ToJson() => new JsonObject
        {
            ["id"] = Id, ["name"] = Name, ["description"] = Description, ["type"] = Type,
            ["createdAt"] = CreatedAt, ["tenantId"] = TenantId,
        };
    }

    /// <summary>
    /// A tus upload: its declared length, the metadata sent at creation and the bytes received so far.
    /// </summary>
    public class TempFile
    {
        public string Id { get; set; }
        public long Length { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public MemoryStream Data { get; } = new MemoryStream();
        public long Offset => Data.Length;
    }

    public class ImportedApp
    {
        public string Id { get; set; }
        public string SourceId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Owner { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string Mode { get; set; }
        public string FileId { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public int Imports { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public byte[] Content { get; set; }

        /// <summary>
        /// The engine app as the import answers it: {"attributes": {...}}.
        /// </summary>
        public JsonObject ToEngineApp() => new JsonObject
        {
            ["attributes"] = new JsonObject
            {
                ["id"] = Id, ["name"] = Name, ["description"] = Description, ["owner"] = Owner,
                ["createdDate"] = CreatedDate.ToString("o"), ["modifiedDate"] = ModifiedDate.ToString("o"),
                ["custom"] = new JsonObject(),
            },
        };
    }
}
