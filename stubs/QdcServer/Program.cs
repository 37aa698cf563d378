// Stand-in for the QDC server's form login (the server 007's QdcConnectionService logs in to):
// GET {base}/login gives the login form and an XSRF-TOKEN cookie; POST {base}/j_spring_security_check
// checks the token, user and password and answers 302 to {base}/ with a session cookie, or 302 to
// {base}/login?error; GET {base}/ answers 200 only with a valid session cookie.
// Settings: QdcServer:User, QdcServer:Password (required), QdcServer:BasePath (default /qdc),
// QdcServer:CertificateOut (where the self-signed HTTPS certificate is written as PEM), --urls.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace QdcServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var settings = builder.Configuration.GetSection("QdcServer");
            var user = settings["User"] ?? throw new ArgumentException("QdcServer:User is required");
            var password = settings["Password"] ?? throw new ArgumentException("QdcServer:Password is required");
            var basePath = "/" + (settings["BasePath"] ?? "qdc").Trim('/');
            var certificate = CreateCertificate(settings["CertificateOut"] ?? Path.Combine(Path.GetTempPath(), "qdc-server.pem"));
            builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

            var app = builder.Build();
            var tokens = new ConcurrentDictionary<string, bool>();
            var sessions = new ConcurrentDictionary<string, string>();

            app.MapGet(basePath + "/login", context =>
            {
                var token = NewId();
                tokens[token] = true;
                context.Response.Headers.Append("Set-Cookie", $"XSRF-TOKEN={token}; Path={basePath}");
                context.Response.ContentType = "text/html";
                return context.Response.WriteAsync(
                    $"<form method=\"post\" action=\"{basePath}/j_spring_security_check\"><input name=\"j_username\"/><input name=\"j_password\" type=\"password\"/><input type=\"hidden\" name=\"_csrf\" value=\"{token}\"/></form>");
            });

            app.MapPost(basePath + "/j_spring_security_check", async context =>
            {
                var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
                string Value(string name) => context.Request.Query[name].FirstOrDefault() ?? form?[name].FirstOrDefault();

                var csrf = Value("_csrf");
                var cookieToken = CookieValue(context.Request, "XSRF-TOKEN");
                var tokenValid = csrf != null && csrf == cookieToken && tokens.TryRemove(csrf, out _);
                if (!tokenValid || Value("j_username") != user || Value("j_password") != password)
                {
                    context.Response.Redirect($"{basePath}/login?error");
                    return;
                }

                var session = NewId();
                sessions[session] = user;
                context.Response.Headers.Append("Set-Cookie", $"JSESSIONID={session}; Path={basePath}; HttpOnly");
                context.Response.Redirect($"{basePath}/");
            });

            app.MapGet(basePath + "/", context =>
            {
                var session = CookieValue(context.Request, "JSESSIONID");
                if (session == null || !sessions.TryGetValue(session, out var sessionUser))
                {
                    context.Response.Redirect($"{basePath}/login");
                    return Task.CompletedTask;
                }

                return context.Response.WriteAsync($"Logged in as {sessionUser}");
            });

            return app;
        }

        private static string CookieValue(HttpRequest request, string name)
        {
            // The Cookie header may carry attributes copied from Set-Cookie (Path=...), so it is read leniently.
            foreach (var part in request.Headers["Cookie"].ToString().Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (part.StartsWith(name + "=", StringComparison.Ordinal))
                {
                    return part.Substring(name.Length + 1);
                }
            }

            return null;
        }

        private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        private static X509Certificate2 CreateCertificate(string pemPath)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                request.CertificateExtensions.Add(san.Build());
                var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
                File.WriteAllText(pemPath, certificate.ExportCertificatePem());
                return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
            }
        }
    }
}
