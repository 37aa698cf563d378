// Stand-in for the cloud tenant API at a deployment's serviceUrl, the routes the app distribution service (008)
// calls, under /tenants/{tenant}/: api/v1/collections (paged list {data, nextUrl}, create, link items),
// api/v1/items (find, add, update, collections of an item), api/v1/temp-contents/files (tus 1.0 creation, HEAD,
// PATCH) and api/v1/apps/import. Every api request needs a bearer token that the hybrid deployment stand-in
// issued for a deployment whose serviceUrl is this tenant; a deployment with "failing": true answers 500 on
// import. GET /tenants/{tenant}/received shows what the tenant received.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace HybridDeployment
{
    public static class TenantRoutes
    {
        private const string TusVersion = "1.0.0";
        private const int DefaultPageLimit = 100;

        private static readonly ConcurrentDictionary<string, Tenant> Tenants = new ConcurrentDictionary<string, Tenant>(StringComparer.OrdinalIgnoreCase);

        public static void Map(WebApplication app, DeploymentStore deployments)
        {
            app.MapGet("/tenants/{tenant}/received", (string tenant) => Received(Tenants.GetOrAdd(tenant, _ => new Tenant())));
            app.MapGet("/tenants/{tenant}/received/apps/{id}/content", (string tenant, string id) =>
            {
                var state = Tenants.GetOrAdd(tenant, _ => new Tenant());
                lock (state.Lock)
                {
                    var found = state.Apps.FirstOrDefault(a => a.Id == id);
                    return found == null ? Results.NotFound() : Results.Bytes(found.Content, "application/octet-stream");
                }
            });

            var api = app.MapGroup("/tenants/{tenant}/api/v1");
            api.AddEndpointFilter(async (context, next) =>
            {
                var http = context.HttpContext;
                var tenant = (string)http.Request.RouteValues["tenant"];
                var header = (string)http.Request.Headers.Authorization;
                var token = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
                var deployment = deployments.DeploymentOfToken(token);
                if (deployment == null || !ServesTenant(deployment, tenant))
                {
                    http.Response.Headers.WWWAuthenticate = "Bearer";
                    return Results.Unauthorized();
                }

                http.Items["deployment"] = deployment;
                http.Items["tenant"] = Tenants.GetOrAdd(tenant, _ => new Tenant());
                return await next(context);
            });

            MapCollections(api);
            MapItems(api);
            MapTempContents(api);
            MapApps(api);
        }

        /// <summary>
        /// A deployment's tenant is the one its serviceUrl names: http://host:port/tenants/{tenant}.
        /// </summary>
        private static bool ServesTenant(JsonObject deployment, string tenant)
        {
            var path = new Uri((string)deployment["serviceUrl"]).AbsolutePath.TrimEnd('/');
            return string.Equals(path, "/tenants/" + tenant, StringComparison.OrdinalIgnoreCase);
        }

        private static Tenant State(HttpContext http) => (Tenant)http.Items["tenant"];

        private static void MapCollections(RouteGroupBuilder api)
        {
            api.MapGet("/collections", (HttpContext http) =>
            {
                var state = State(http);
                var query = http.Request.Query;
                lock (state.Lock)
                {
                    var found = state.Collections
                        .Where(c => string.IsNullOrEmpty(query["type"]) || string.Equals(c.Type, query["type"], StringComparison.OrdinalIgnoreCase))
                        .Where(c => string.IsNullOrEmpty(query["name"]) || c.Name == query["name"])
                        .Select(c => c.ToJson());
                    return Page(found, query, "api/v1/collections");
                }
            });

            api.MapPost("/collections", async (HttpContext http, string tenant) =>
            {
                var body = await ReadJsonObject(http.Request);
                if (body == null || body["name"] is not JsonValue) return Results.BadRequest(Message("a collection needs a name"));

                var state = State(http);
                var collection = new Collection
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = body["name"].ToString(),
                    Description = (body["description"] as JsonValue)?.ToString(),
                    Type = (body["type"] as JsonValue)?.ToString() ?? "public",
                    CreatedAt = DateTime.UtcNow.ToString("o"),
                    TenantId = tenant,
                };
                lock (state.Lock)
                {
                    if (state.Collections.Any(c => c.Name == collection.Name && string.Equals(c.Type, collection.Type, StringComparison.OrdinalIgnoreCase)))
                        return Results.Conflict(Message($"a {collection.Type} collection named '{collection.Name}' exists already"));
                    state.Collections.Add(collection);
                }
                return Results.Created($"api/v1/collections/{collection.Id}", collection.ToJson());
            });

            // Links an existing item to the collection: body {"id": itemId}; 409 when it is linked already.
            api.MapPost("/collections/{id}/items", async (HttpContext http, string id) =>
            {
                var body = await ReadJsonObject(http.Request);
                var itemId = (body?["id"] as JsonValue)?.ToString();
                var state = State(http);
                lock (state.Lock)
                {
                    var collection = state.FindCollection(id);
                    if (collection == null) return Results.NotFound(Message($"no collection {id}"));
                    if (itemId == null || state.FindItem(itemId) == null) return Results.BadRequest(Message($"no item {itemId}"));
                    if (collection.ItemIds.Contains(itemId)) return Results.Conflict(Message($"item {itemId} is in collection {id} already"));
                    collection.ItemIds.Add(itemId);
                    return Results.Created($"api/v1/collections/{id}/items/{itemId}", state.FindItem(itemId));
                }
            });

            api.MapDelete("/collections/{id}/items/{itemId}", (HttpContext http, string id, string itemId) =>
            {
                var state = State(http);
                lock (state.Lock)
                {
                    var collection = state.FindCollection(id);
                    if (collection == null || !collection.ItemIds.Remove(itemId)) return Results.NotFound();
                    return Results.NoContent();
                }
            });
        }

        private static void MapItems(RouteGroupBuilder api)
        {
            api.MapGet("/items", (HttpContext http) =>
            {
                var state = State(http);
                var query = http.Request.Query;
                lock (state.Lock)
                {
                    var collection = string.IsNullOrEmpty(query["collectionId"]) ? null : state.FindCollection(query["collectionId"]);
                    if (!string.IsNullOrEmpty(query["collectionId"]) && collection == null) return Results.NotFound();

                    var found = state.Items
                        .Where(i => string.IsNullOrEmpty(query["resourceId"]) || (string)i["resourceId"] == query["resourceId"])
                        .Where(i => string.IsNullOrEmpty(query["resourceType"]) || string.Equals((string)i["resourceType"], query["resourceType"], StringComparison.OrdinalIgnoreCase))
                        .Where(i => collection == null || collection.ItemIds.Contains((string)i["id"]))
                        .Select(i => (JsonObject)i.DeepClone());
                    return Page(found, query, "api/v1/items");
                }
            });

            api.MapPost("/items", async (HttpContext http) =>
            {
                var body = await ReadJsonObject(http.Request);
                if (body == null || body["resourceType"] is not JsonValue) return Results.BadRequest(Message("an item needs a resourceType"));

                var now = DateTime.UtcNow.ToString("o");
                body["id"] = Guid.NewGuid().ToString();
                body["createdAt"] = now;
                body["updatedAt"] = now;
                var state = State(http);
                lock (state.Lock)
                {
                    state.Items.Add(body);
                    return Results.Created($"api/v1/items/{body["id"]}", body.DeepClone());
                }
            });

            // Replaces the item's fields with those sent; the id and createdAt stay.
            api.MapPut("/items/{id}", async (HttpContext http, string id) =>
            {
                var body = await ReadJsonObject(http.Request);
                if (body == null) return Results.BadRequest(Message("an item must be a JSON object"));

                var state = State(http);
                lock (state.Lock)
                {
                    var item = state.FindItem(id);
                    if (item == null) return Results.NotFound();
                    body["id"] = id;
                    body["createdAt"] = item["createdAt"]?.DeepClone();
                    body["updatedAt"] = DateTime.UtcNow.ToString("o");
                    state.Items[state.Items.IndexOf(item)] = body;
                    return Results.Ok(body.DeepClone());
                }
            });

            api.MapGet("/items/{id}/collections", (HttpContext http, string id) =>
            {
                var state = State(http);
                lock (state.Lock)
                {
                    if (state.FindItem(id) == null) return Results.NotFound();
                    var found = state.Collections.Where(c => c.ItemIds.Contains(id)).Select(c => c.ToJson());
                    return Page(found, http.Request.Query, $"api/v1/items/{id}/collections");
                }
            });
        }

        /// <summary>
        /// tus 1.0 core protocol with the creation extension, as 008's tus client uses it: POST creates an upload
        /// (Upload-Length, Upload-Metadata) and answers 201 with its Location; HEAD gives Upload-Offset; PATCH
        /// (application/offset+octet-stream) appends at Upload-Offset, 409 when that is not the current offset.
        /// </summary>
        private static void MapTempContents(RouteGroupBuilder api)
        {
            var files = api.MapGroup("/temp-contents/files");
            files.AddEndpointFilter(async (context, next) =>
            {
                var http = context.HttpContext;
                http.Response.Headers["Tus-Resumable"] = TusVersion;
                if (http.Request.Headers["Tus-Resumable"] != TusVersion)
                {
                    http.Response.Headers["Tus-Version"] = TusVersion;
                    return Results.StatusCode(StatusCodes.Status412PreconditionFailed);
                }
                return await next(context);
            });

            files.MapPost("", (HttpContext http) =>
            {
                if (!long.TryParse(http.Request.Headers["Upload-Length"], out var length) || length < 0)
                    return Results.BadRequest(Message("Upload-Length is required"));

                var file = new TempFile { Id = Guid.NewGuid().ToString("N"), Length = length, Metadata = ParseMetadata(http.Request.Headers["Upload-Metadata"]) };
                var state = State(http);
                lock (state.Lock)
                {
                    state.Files[file.Id] = file;
                }

                var request = http.Request;
                return Results.Created($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path.Value.TrimEnd('/')}/{file.Id}", null);
            });

            files.MapMethods("/{fileId}", new[] { HttpMethods.Head }, (HttpContext http, string fileId) =>
            {
                var state = State(http);
                lock (state.Lock)
                {
                    if (!state.Files.TryGetValue(fileId, out var file)) return Results.NotFound();
                    http.Response.Headers["Upload-Offset"] = file.Offset.ToString();
                    http.Response.Headers["Upload-Length"] = file.Length.ToString();
                    http.Response.Headers.CacheControl = "no-store";
                    return Results.Ok();
                }
            });

            files.MapPatch("/{fileId}", async (HttpContext http, string fileId) =>
            {
                if (http.Request.ContentType?.Split(';')[0].Trim() != "application/offset+octet-stream")
                    return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
                if (!long.TryParse(http.Request.Headers["Upload-Offset"], out var offset))
                    return Results.BadRequest(Message("Upload-Offset is required"));

                var state = State(http);
                TempFile file;
                lock (state.Lock)
                {
                    if (!state.Files.TryGetValue(fileId, out file)) return Results.NotFound();
                }

                var chunk = new MemoryStream();
                await http.Request.Body.CopyToAsync(chunk);

                lock (state.Lock)
                {
                    if (offset != file.Offset) return Results.Conflict(Message($"Upload-Offset {offset} is not the upload's offset {file.Offset}"));
                    if (file.Offset + chunk.Length > file.Length) return Results.BadRequest(Message("the chunk goes beyond Upload-Length"));
                    chunk.Position = 0;
                    chunk.CopyTo(file.Data);
                    http.Response.Headers["Upload-Offset"] = file.Offset.ToString();
                }
                return Results.NoContent();
            });
        }

        /// <summary>
        /// POST api/v1/apps/import?mode=autoreplace&amp;fileId=ID imports a finished temp-content upload; without
        /// fileId the request body is the app. Answers the engine app {"attributes": {...}}.
        /// </summary>
        private static void MapApps(RouteGroupBuilder api)
        {
            api.MapPost("/apps/import", async (HttpContext http) =>
            {
                var deployment = (JsonObject)http.Items["deployment"];
                if (deployment["failing"] is JsonValue failing && failing.GetValueKind() == JsonValueKind.True)
                    return Results.Json(Message($"deployment {deployment["id"]} is marked failing"), statusCode: StatusCodes.Status500InternalServerError);

                var state = State(http);
                string fileId = http.Request.Query["fileId"];
                string mode = http.Request.Query["mode"];
                byte[] content;
                string fileName = null;
                if (!string.IsNullOrEmpty(fileId))
                {
                    lock (state.Lock)
                    {
                        if (!state.Files.TryGetValue(fileId, out var file)) return Results.NotFound(Message($"no temp content {fileId}"));
                        if (file.Offset != file.Length) return Results.BadRequest(Message($"temp content {fileId} has {file.Offset} of {file.Length} bytes"));
                        content = file.Data.ToArray();
                        file.Metadata.TryGetValue("filename", out fileName);
                    }
                }
                else
                {
                    var body = new MemoryStream();
                    await http.Request.Body.CopyToAsync(body);
                    content = body.ToArray();
                }

                var app = state.Import(content, mode, fileId, fileName);
                return Results.Json(app.ToEngineApp(), statusCode: StatusCodes.Status201Created);
            });
        }

        /// <summary>
        /// One page of a list as {data, nextUrl}: "limit" (default 100) entries from "page" (0 first); nextUrl is
        /// relative to the serviceUrl and keeps the other query values, or is null on the last page.
        /// </summary>
        private static IResult Page(IEnumerable<JsonObject> all, IQueryCollection query, string path)
        {
            var limit = int.TryParse(query["limit"], out var l) && l > 0 ? l : DefaultPageLimit;
            var page = int.TryParse(query["page"], out var p) && p > 0 ? p : 0;
            var list = all.ToList();
            var data = list.Skip(page * limit).Take(limit).Select(o => (JsonNode)o).ToArray();

            string nextUrl = null;
            if ((page + 1) * limit < list.Count)
            {
                var rest = query.Where(q => q.Key != "page" && q.Key != "limit")
                    .Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}");
                nextUrl = $"{path}?" + string.Join("&", new[] { $"limit={limit}", $"page={page + 1}" }.Concat(rest));
            }

            return Results.Json(new JsonObject { ["data"] = new JsonArray(data), ["nextUrl"] = nextUrl });
        }

        private static JsonObject Received(Tenant state)
        {
            lock (state.Lock)
            {
                return new JsonObject
                {
                    ["apps"] = JsonSerializer.SerializeToNode(state.Apps, JsonSerializerOptions.Web),
                    ["collections"] = new JsonArray(state.Collections.Select(c =>
                    {
                        var json = c.ToJson();
                        json["items"] = new JsonArray(c.ItemIds.Select(id => state.FindItem(id)?.DeepClone() ?? new JsonObject { ["id"] = id }).ToArray());
                        return (JsonNode)json;
                    }).ToArray()),
                    ["items"] = new JsonArray(state.Items.Select(i => i.DeepClone()).ToArray()),
                    ["files"] = new JsonArray(state.Files.Values.Select(f => (JsonNode)new JsonObject
                    {
                        ["id"] = f.Id, ["length"] = f.Length, ["offset"] = f.Offset,
                        ["metadata"] = JsonSerializer.SerializeToNode(f.Metadata),
                    }).ToArray()),
                };
            }
        }

        /// <summary>
        /// tus Upload-Metadata: comma-separated "key base64value" pairs (the value may be absent).
        /// </summary>
        private static Dictionary<string, string> ParseMetadata(string header)
        {
            var metadata = new Dictionary<string, string>();
            foreach (var pair in (header ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = pair.Split(' ', 2);
                try { metadata[parts[0]] = parts.Length > 1 ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])) : string.Empty; }
                catch (FormatException) { metadata[parts[0]] = parts[1]; }
            }
            return metadata;
        }

        private static async Task<JsonObject> ReadJsonObject(HttpRequest request)
        {
            try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch (JsonException) { return null; }
        }

        private static JsonObject Message(string text) => new JsonObject { ["message"] = text };
    }
}
