using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using AppDistributionService;
using AppDistributionService.Authorization;
using AppDistributionService.DataAccess;
using AppDistributionService.Workflow;
using Marten;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;

namespace AppDistribution.Tests
{
    /// <summary>
    /// Starts, once for all tests, a repository stand-in (HTTPS on localhost, answering
    /// systemrule/security/evaluatebyid) and the service itself through Program.Main on a free
    /// localhost port, on the PostgreSQL database app_distribution_test that .ci/run creates.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string XrfKey = "abcdefghijklmnop";

        private readonly WebApplication _repository;

        public ServiceFixture()
        {
            Postgres = new PostgresConfiguration
            {
                Host = "localhost",
                Port = 5432,
                Database = "app_distribution_test",
                Username = "app_distribution",
                // Base64 of the UTF-16 password, as the service reads it outside development.
                Password = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("app_distribution"))
            };

            var certificate = CreateCertificate(out var pemPath);
            var repositoryPort = FreePort();
            CloudUrl = $"http://localhost:{FreePort()}/cloud";
            _repository = StartRemoteServices(certificate, repositoryPort, new Uri(CloudUrl).Port);

            ServicePort = FreePort();
            var logPath = Path.Combine(Path.GetTempPath(), "app-distribution-tests-log");
            Arguments = new[]
            {
                $"--Server:Port={ServicePort}",
                $"--Postgres:Database={Postgres.Database}",
                $"--Qrs:Url=https://localhost:{repositoryPort}/qrs",
                $"--Qrs:RootCertificate:Path={pemPath}",
                $"--HybridDeployment:Url=https://localhost:{repositoryPort}/hds",
                $"--HybridDeployment:RootCertificate:Path={pemPath}",
                $"--Features:TempContent:AppDataPath={Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "app-distribution-tests-data")).FullName}",
                $"/LogPath={logPath}"
            };
            var args = Arguments;
            new Thread(() => Program.Main(args)) { IsBackground = true }.Start();

            Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{ServicePort}/") };
            WaitForHealth().GetAwaiter().GetResult();

            var factory = new DbConnectionFactory(NullLoggerFactory.Instance);
            Store = DocumentStore.For(options =>
            {
                options.Connection(factory.Create(Postgres, CancellationToken.None).ConnectionString);
                options.DatabaseSchemaName = "app_distribution_service";
            });
            StatusManager = new AppDistributionStatusManager(new SessionProvider(() => new UnitOfWork(Store)), new PassThroughAuthorizationService());
        }

        public PostgresConfiguration Postgres { get; }

        /// <summary>
        /// The command line the service was started with.
        /// </summary>
        public string[] Arguments { get; }

        /// <summary>
        /// Base address of the cloud tenant stand-in (plain HTTP) that deployments point to.
        /// </summary>
        public string CloudUrl { get; }

        public RemoteState Remote { get; } = new RemoteState();

        public int ServicePort { get; }

        public HttpClient Client { get; }

        public IDocumentStore Store { get; }

        /// <summary>
        /// The service's status manager on the same database, without authorization.
        /// </summary>
        public AppDistributionStatusManager StatusManager { get; }

        /// <summary>
        /// Apps the repository stand-in lets the caller read.
        /// </summary>
        public ConcurrentDictionary<Guid, bool> ReadableApps { get; } = new ConcurrentDictionary<Guid, bool>();

        /// <summary>
        /// x-garvovex-user header of each security rule evaluation received.
        /// </summary>
        public ConcurrentQueue<string> EvaluatedUsers { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Builds (does not start) a host of the service from its own Startup, with the service's
        /// command line plus extra settings, and runs the action on a scope of its services. The
        /// Startup makes its logger factory the process-wide one; the running service's is put
        /// back afterwards.
        /// </summary>
        public async Task WithServiceHost(Func<IServiceProvider, Task> action, params string[] settings)
        {
            var serviceLoggerFactory = Garvovex.ServiceUtils.Logging.LoggingProvider.LoggerFactory;
            try
            {
                using (var host = new WebHostBuilder()
                    .UseKestrel()
                    .UseContentRoot(AppContext.BaseDirectory)
                    .ConfigureAppConfiguration(config => config
                        .AddJsonFile("appsettings.json")
                        .AddCommandLine(Arguments.Where(a => a.StartsWith("--")).Concat(settings).ToArray()))
                    .UseStartup<Startup>()
                    .ConfigureServices(services => services.AddSingleton<IStartupConfigurationService, StartupConfigurationService>())
                    .Build())
                using (var scope = host.Services.CreateScope())
                {
                    await action(scope.ServiceProvider);
                }
            }
            finally
            {
                Garvovex.ServiceUtils.Logging.LoggingProvider.LoggerFactory = serviceLoggerFactory;
            }
        }

        public HttpRequestMessage Request(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, path + (path.Contains('?') ? "&" : "?") + "xrfkey=" + XrfKey);
            request.Headers.Add("X-Garvovex-XrfKey", XrfKey);
            request.Headers.Add("X-Garvovex-User", "UserDirectory=TEST; UserId=tester");
            if (body != null)
            {
                request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            }
            return request;
        }

        public void Dispose()
        {
            Client.Dispose();
            Store.Dispose();
            _repository.StopAsync().GetAwaiter().GetResult();
        }

        private WebApplication StartRemoteServices(X509Certificate2 certificate, int port, int cloudPort)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
            {
                options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
                options.Listen(IPAddress.Loopback, cloudPort);
            });
            var app = builder.Build();
            RemoteServices.Map(app, Remote, CloudUrl);
            app.MapPost("/qrs/systemrule/security/evaluatebyid", async context =>
            {
                if (context.Request.Query["xrfkey"] != context.Request.Headers["X-Garvovex-XrfKey"])
                {
                    context.Response.StatusCode = 400;
                    return;
                }

                EvaluatedUsers.Enqueue(context.Request.Headers["x-garvovex-user"].ToString());
                var request = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var privileges = request["privileges"].Select(p => (int)p).ToArray();
                var answer = request["resources"]
                    .Select(r => new
                    {
                        ResourceId = (Guid)r["ResourceId"],
                        ResourceType = (string)r["ResourceType"],
                        Privileges = ReadableApps.ContainsKey((Guid)r["ResourceId"]) ? privileges : new int[0]
                    });
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(answer));
            });
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private async Task WaitForHealth()
        {
            for (var i = 0; i < 120; i++)
            {
                try
                {
                    using (var response = await Client.SendAsync(Request(HttpMethod.Get, "health")))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return;
                        }
                    }
                }
                catch (HttpRequestException)
                {
                }
                await Task.Delay(250);
            }
            throw new TimeoutException("The service did not answer /health.");
        }

        private static X509Certificate2 CreateCertificate(out string pemPath)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                request.CertificateExtensions.Add(san.Build());
                var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                pemPath = Path.Combine(Path.GetTempPath(), $"app-distribution-tests-{Guid.NewGuid():N}.pem");
                File.WriteAllText(pemPath, certificate.ExportCertificatePem());
                return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    [Xunit.CollectionDefinition("service")]
    public class ServiceCollection : Xunit.ICollectionFixture<ServiceFixture>
    {
    }
}
