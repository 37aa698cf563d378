// Stand-in for the hybrid deployment service and its cloud tenants, the outside servers the app distribution
// service (008) talks to. One Kestrel port on localhost serves:
//   the hybrid deployment service at the root: GET license (always unlicensed), GET deployments?top=N,
//   GET deployments/{id}, GET deployments/{id}/token, POST deployments;
//   the tenants under /tenants/{tenant}/ (a deployment's serviceUrl is http://localhost:PORT/tenants/NAME).
// Start: dotnet HybridDeployment.dll [--port 4960] [--deployments FILE]
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace HybridDeployment
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 4960;
            string deploymentsFile = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--deployments" && i + 1 < args.Length) deploymentsFile = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: HybridDeployment [--port 4960] [--deployments FILE]");
                    return 2;
                }
            }

            var deployments = new DeploymentStore();
            try
            {
                if (deploymentsFile != null) deployments.LoadFile(deploymentsFile);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is JsonException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.ListenLocalhost(port);
                // App files can be large; the tenant takes them whole.
                options.Limits.MaxRequestBodySize = null;
            });
            builder.Services.AddSingleton(deployments);

            var app = builder.Build();
            MapHybridDeploymentService(app, deployments);
            TenantRoutes.Map(app, deployments);
            app.Run();
            return 0;
        }

        private static void MapHybridDeploymentService(WebApplication app, DeploymentStore deployments)
        {
            // The licence check of 008 reads only the status: any non-success means unlicensed. This stand-in
            // has no licence to give and always refuses.
            app.MapGet("/license", () => Results.Json(
                new JsonObject { ["valid"] = false, ["message"] = "No licence: this stand-in always answers unlicensed." },
                statusCode: StatusCodes.Status401Unauthorized));

            app.MapGet("/deployments", (HttpRequest request) =>
            {
                int? top = int.TryParse(request.Query["top"], out var n) ? Math.Max(n, 0) : null;
                return Results.Json(new JsonArray(deployments.List(top).ConvertAll(d => (JsonNode)d.DeepClone()).ToArray()));
            });

            app.MapGet("/deployments/{id}", (string id) =>
                deployments.Get(id) is { } deployment ? Results.Json(deployment) : Results.NotFound());

            app.MapGet("/deployments/{id}/token", (string id) =>
                deployments.Get(id) == null
                    ? Results.NotFound()
                    : Results.Json(new JsonObject
                    {
                        ["access_token"] = deployments.IssueToken(id),
                        ["token_type"] = "Bearer",
                        ["expires_in"] = DeploymentStore.TokenLifetimeSeconds,
                    }));

            app.MapPost("/deployments", async (HttpRequest request) =>
            {
                JsonObject body;
                try { body = await JsonNode.ParseAsync(request.Body) as JsonObject; }
                catch (JsonException e) { return Results.BadRequest(new JsonObject { ["message"] = e.Message }); }

                var error = deployments.Add(body, out var added);
                if (error == null) return Results.Created($"deployments/{added["id"]}", added);
                return error.EndsWith("exists already")
                    ? Results.Conflict(new JsonObject { ["message"] = error })
                    : Results.BadRequest(new JsonObject { ["message"] = error });
            });
        }
    }
}
