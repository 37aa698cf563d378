// Stand-in for the engine: on localhost:4747, JSON-RPC 2.0 over WebSocket (QTProduct, OpenDoc,
// ClearAll, DoReloadEx, DoSave, GetProgress, CancelReload), a WebSocket echo for messages that are
// not JSON-RPC, and a JSON echo of any plain HTTP request (method, path, query, X- headers, body).
//
// Start: dotnet Engine.dll [--port 4747] [--https true [--cert FILE.pfx --certPassword PW]]
//        [--seed seed.json (apps: id -> name)] [--reloadSeconds 3] [--scriptLogFolder DIR] [--appFolder DIR]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Engine
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            var config = builder.Configuration;
            int port = config.GetValue("port", 4747);
            bool https = config.GetValue("https", false);
            var certificate = https ? Certificates.Load(config["cert"], config["certPassword"]) : null;
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen =>
            {
                if (https) listen.UseHttps(certificate);
            }));

            var app = builder.Build();
            var log = ((ILoggerFactory)app.Services.GetService(typeof(ILoggerFactory))).CreateLogger("Engine");
            var engine = new EngineState(config, log);
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
            app.Run(async ctx =>
            {
                if (ctx.WebSockets.IsWebSocketRequest)
                {
                    log.LogInformation("WebSocket opened: {Path} (user: {User})", ctx.Request.Path, (string)ctx.Request.Headers["X-Garvovex-User"]);
                    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
                    await new Session(socket, engine, log).Run(ctx.RequestAborted);
                    log.LogInformation("WebSocket closed: {Path}", ctx.Request.Path);
                    return;
                }
                await Echo(ctx);
            });
            log.LogInformation("Engine stand-in listening on {Scheme}://localhost:{Port}", https ? "wss" : "ws", port);
            app.Run();
        }

        /// <summary>Answers a plain HTTP request with what it received.</summary>
        private static async Task Echo(HttpContext ctx)
        {
            var headers = new JsonObject();
            foreach (var header in ctx.Request.Headers.Where(h => h.Key.StartsWith("X-", StringComparison.OrdinalIgnoreCase)))
                headers[header.Key] = header.Value.ToString();
            string body;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            var echo = new JsonObject
            {
                ["method"] = ctx.Request.Method,
                ["path"] = ctx.Request.PathBase.Value + ctx.Request.Path.Value,
                ["query"] = ctx.Request.QueryString.Value,
                ["headers"] = headers,
                ["body"] = body
            };
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(echo.ToJsonString(Session.Wire));
        }
    }

    /// <summary>A certificate for localhost, self-made at start unless a PKCS#12 file is given.</summary>
    public static class Certificates
    {
        public static X509Certificate2 Load(string path, string password)
        {
            if (!string.IsNullOrEmpty(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, password);
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            san.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(san.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }
    }
}
