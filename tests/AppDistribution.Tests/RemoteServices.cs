using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AppDistribution.Tests
{
    /// <summary>
    /// What the in-test remote services hold: apps of the repository, deployments of the hybrid
    /// deployment service, and the cloud tenant's collections, items and imported apps.
    /// </summary>
    public class RemoteState
    {
        public ConcurrentDictionary<Guid, JObject> Apps { get; } = new ConcurrentDictionary<Guid, JObject>();
        public ConcurrentDictionary<Guid, byte[]> AppFiles { get; } = new ConcurrentDictionary<Guid, byte[]>();

        /// <summary>
        /// App id to the deployment ids its distribution rules allow.
        /// </summary>
        public ConcurrentDictionary<Guid, Guid[]> DistributionRules { get; } = new ConcurrentDictionary<Guid, Guid[]>();
        public ConcurrentDictionary<Guid, string> Deployments { get; } = new ConcurrentDictionary<Guid, string>();
        public ConcurrentDictionary<string, string> Collections { get; } = new ConcurrentDictionary<string, string>();
        public ConcurrentDictionary<string, JObject> Items { get; } = new ConcurrentDictionary<string, JObject>();
        public ConcurrentBag<(string CollectionId, string ItemId)> CollectionItems { get; } = new ConcurrentBag<(string, string)>();
        public ConcurrentDictionary<string, byte[]> ImportedApps { get; } = new ConcurrentDictionary<string, byte[]>();
        public ConcurrentDictionary<string, MemoryStream> TempFiles { get; } = new ConcurrentDictionary<string, MemoryStream>();
        public ConcurrentDictionary<string, JObject> Subscriptions { get; } = new ConcurrentDictionary<string, JObject>();
        public ConcurrentQueue<string> Tokens { get; } = new ConcurrentQueue<string>();
    }

    /// <summary>
    /// Routes of the repository (/qrs, HTTPS), the hybrid deployment service (/hds, HTTPS) and a
    /// cloud tenant (/cloud, HTTP) that one app sync calls.
    /// </summary>
    public static class RemoteServices
    {
        public static void Map(IEndpointRouteBuilder app, RemoteState state, string cloudUrl)
        {
            // Repository
            app.MapGet("/qrs/app/{id:guid}", (Guid id) =>
                state.Apps.TryGetValue(id, out var json) ? Results.Content(json.ToString(), "application/json") : Results.NotFound());
            app.MapPost("/qrs/systemrule/generic/evaluate", async (HttpContext context) =>
            {
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var appIds = request["hostedResources"].SelectMany(r => r["ids"]).Select(i => Guid.Parse((string)i)).ToList();
                var answer = request["subjects"].Select(subject => new
                {
                    evaluationId = (string)subject["evaluationId"],
                    result = new[]
                    {
                        new
                        {
                            resourceType = "App",
                            resources = appIds
                                .Where(a => state.DistributionRules.TryGetValue(a, out var allowed) && allowed.Contains(Guid.Parse((string)subject["evaluationId"])))
                                .Select(a => new { id = a.ToString(), privileges = new[] { "Distribute" } })
                        }
                    }
                });
                return Results.Content(JsonConvert.SerializeObject(answer), "application/json");
            });
            app.MapPost("/qrs/app/{id:guid}/export/{ticket:guid}", (Guid id, Guid ticket) =>
                Results.Json(new { downloadPath = $"/tempcontent/{ticket}/{id}.qvf" }));
            app.MapGet("/tempcontent/{ticket:guid}/{id:guid}.qvf", (Guid ticket, Guid id) =>
                state.AppFiles.TryGetValue(id, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());

            app.MapPost("/qrs/notification/mq", async (HttpContext context) =>
            {
                var id = Guid.NewGuid().ToString();
                state.Subscriptions[id] = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                return Results.Json(new { value = id });
            });
            app.MapPost("/qrs/notification/mq/{id}", (string id) => Results.Json(new { value = state.Subscriptions.ContainsKey(id) }));
            app.MapDelete("/qrs/notification/mq/{id}", (string id) => state.Subscriptions.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

            // Hybrid deployment service (no license route: the service stays unlicensed)
            app.MapGet("/hds/deployments", () => Results.Json(state.Deployments.Select(d => new { id = d.Key, name = d.Value })));
            app.MapGet("/hds/deployments/{id:guid}", (Guid id) =>
                state.Deployments.TryGetValue(id, out var name) ? Results.Json(new { id, name, serviceUrl = cloudUrl }) : Results.NotFound());
            app.MapGet("/hds/deployments/{id:guid}/token", (Guid id) =>
            {
                var token = Guid.NewGuid().ToString("N");
                state.Tokens.Enqueue(token);
                return Results.Json(new { access_token = token, expires_in = 3600 });
            });

            // Cloud tenant: every call needs a token the deployment service gave out.
            app.MapGet("/cloud/api/v1/collections", (HttpContext context) => Authorized(context, state, () =>
                Results.Json(new { data = state.Collections.Select(c => new { Id = c.Key, name = c.Value, type = "public" }), links = new { } })));
            app.MapPost("/cloud/api/v1/collections", (HttpContext context) => Authorized(context, state, () =>
            {
                var collection = JObject.Parse(new StreamReader(context.Request.Body).ReadToEndAsync().Result);
                var id = Guid.NewGuid().ToString("N");
                state.Collections[id] = (string)collection["name"];
                return Results.Json(new { Id = id, name = (string)collection["name"], type = "public" }, statusCode: 201);
            }));
            app.MapGet("/cloud/api/v1/items", (HttpContext context, string resourceId) => Authorized(context, state, () =>
                Results.Json(new { data = state.Items.Values.Where(i => (string)i["resourceId"] == resourceId), links = new { } })));
            app.MapPost("/cloud/api/v1/items", (HttpContext context) => Authorized(context, state, () =>
            {
                var item = JObject.Parse(new StreamReader(context.Request.Body).ReadToEndAsync().Result);
                var id = Guid.NewGuid().ToString("N");
                item["Id"] = id;
                state.Items[id] = item;
                return Results.Content(item.ToString(), "application/json");
            }));
            app.MapPost("/cloud/api/v1/collections/{collectionId}/items", (HttpContext context, string collectionId) => Authorized(context, state, () =>
            {
                var link = JObject.Parse(new StreamReader(context.Request.Body).ReadToEndAsync().Result);
                state.CollectionItems.Add((collectionId, (string)link["id"]));
                return Results.StatusCode(201);
            }));
            // tus uploads: create, then PATCH the bytes at the offset the server has.
            app.MapPost("/cloud/api/v1/temp-contents/files", (HttpContext context) => Authorized(context, state, () =>
            {
                var id = Guid.NewGuid().ToString("N");
                state.TempFiles[id] = new MemoryStream();
                context.Response.Headers.Location = $"/cloud/api/v1/temp-contents/files/{id}";
                return Results.StatusCode(201);
            }));
            app.MapMethods("/cloud/api/v1/temp-contents/files/{id}", new[] { "PATCH" }, (HttpContext context, string id) => Authorized(context, state, () =>
            {
                if (!state.TempFiles.TryGetValue(id, out var file))
                {
                    return Results.NotFound();
                }
                if (long.Parse(context.Request.Headers["Upload-Offset"]) != file.Length)
                {
                    return Results.Conflict();
                }
                context.Request.Body.CopyToAsync(file).Wait();
                context.Response.Headers["Upload-Offset"] = file.Length.ToString();
                return Results.NoContent();
            }));
            app.MapPost("/cloud/api/v1/apps/import", (HttpContext context) => Authorized(context, state, () =>
            {
                var body = new MemoryStream();
                var fileId = context.Request.Query["fileId"].ToString();
                if (fileId.Length > 0)
                {
                    body = state.TempFiles[fileId];
                }
                else
                {
                    context.Request.Body.CopyToAsync(body).Wait();
                }
                var engineAppId = Guid.NewGuid().ToString();
                state.ImportedApps[engineAppId] = body.ToArray();
                return Results.Json(new { attributes = new { id = engineAppId, name = "imported", owner = "tester", createdDate = DateTime.UtcNow, modifiedDate = DateTime.UtcNow } });
            }));
        }

        private static IResult Authorized(HttpContext context, RemoteState state, Func<IResult> action)
        {
            var header = context.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && state.Tokens.Contains(header.Substring(7)) ? action() : Results.Unauthorized();
        }
    }
}
