using System;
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
using AppDistributionService.Event;
using AppDistributionService.Notifications;
using AppDistributionService.Workflow;
using Marten;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Npgsql;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.MessageQueue;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using Xunit;

namespace AppDistribution.Tests
{
    /// <summary>
    /// Starts, once for all tests, the stand-ins as processes - the repository (HTTPS on a free localhost
    /// port, seed-distribution.json, app.update messages into the queue of the test database) and the hybrid
    /// deployment service with its tenants (deployments.sample.json on a free port) - and the service itself
    /// through Program.Main on a free localhost port, on the PostgreSQL database app_distribution_test that
    /// .ci/run creates.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string XrfKey = "abcdefghijklmnop";

        // The apps and deployments of stubs/RepositoryService/seed-distribution.json and
        // stubs/HybridDeployment/deployments.sample.json.
        public static readonly Guid SalesApp = Guid.Parse("a1000000-0000-4000-8000-000000000001");
        public static readonly Guid BudgetApp = Guid.Parse("a1000000-0000-4000-8000-000000000002");
        public static readonly Guid InternalApp = Guid.Parse("a1000000-0000-4000-8000-000000000003");
        public static readonly Guid TenantOneDeployment = Guid.Parse("3f2b8c1e-5d4a-4e7b-9c61-2a8f0d7e4b15");
        public static readonly Guid FailingDeployment = Guid.Parse("8a7d1f40-2c3b-4b9e-8f05-6e1c9b2d3a77");

        private readonly StandInProcess _repository;
        private readonly StandInProcess _hybridDeployment;
        private readonly string[] _files;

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

            var root = StandInProcess.RepositoryRoot;
            var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "app-distribution-tests")).FullName;
            var pemPath = Path.Combine(temp, $"repository-{Guid.NewGuid():N}.pem");
            var repositoryPort = FreePort();
            var hybridDeploymentPort = FreePort();
            // The sample deployments name tenants of the stand-in on its default port.
            var deploymentsPath = Path.Combine(temp, $"deployments-{Guid.NewGuid():N}.json");
            _files = new[] { pemPath, deploymentsPath };
            File.WriteAllText(deploymentsPath, File.ReadAllText(Path.Combine(root, "stubs", "HybridDeployment", "deployments.sample.json"))
                .Replace("http://localhost:4960/", $"http://localhost:{hybridDeploymentPort}/"));
            try
            {
                _repository = new StandInProcess("RepositoryService",
                    "--port", repositoryPort.ToString(),
                    "--seed", Path.Combine(root, "stubs", "RepositoryService", "seed-distribution.json"),
                    "--certOut", pemPath,
                    "--mqConnection", $"Host=localhost;Database={Postgres.Database};Username=app_distribution;Password=app_distribution");
                _hybridDeployment = new StandInProcess("HybridDeployment", "--port", hybridDeploymentPort.ToString(), "--deployments", deploymentsPath);
                WaitUntilServing(_repository, () => File.Exists(pemPath) ? RepositoryClient(pemPath, repositoryPort).GetAsync("about") : null);
                Repository = RepositoryClient(pemPath, repositoryPort);
                HybridDeployment = new HttpClient { BaseAddress = new Uri($"http://localhost:{hybridDeploymentPort}/") };
                WaitUntilServing(_hybridDeployment, () => HybridDeployment.GetAsync("deployments"));

                ServicePort = FreePort();
                Arguments = new[]
                {
                    $"--Server:Port={ServicePort}",
                    $"--Postgres:Database={Postgres.Database}",
                    $"--Qrs:Url=https://localhost:{repositoryPort}/qrs",
                    $"--Qrs:RootCertificate:Path={pemPath}",
                    $"--HybridDeployment:Url=http://localhost:{hybridDeploymentPort}",
                    // Consumers look for messages every second, so retries of a failed message come soon.
                    "--MessageQueue:NotificationTimeoutSeconds=1",
                    $"--Features:TempContent:AppDataPath={Directory.CreateDirectory(Path.Combine(temp, "data")).FullName}",
                    $"/LogPath={Path.Combine(temp, "log")}"
                };
                var args = Arguments;
                new Thread(() => Program.Main(args)) { IsBackground = true }.Start();

                Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{ServicePort}/") };
                WaitForHealth().GetAwaiter().GetResult();
            }
            catch
            {
                _repository?.Dispose();
                _hybridDeployment?.Dispose();
                throw;
            }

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
        /// The repository stand-in at https://localhost:PORT/qrs/, trusting its certificate only.
        /// </summary>
        public HttpClient Repository { get; }

        /// <summary>
        /// The hybrid deployment stand-in; its tenants are at tenants/NAME/.
        /// </summary>
        public HttpClient HybridDeployment { get; }

        public int ServicePort { get; }

        public HttpClient Client { get; }

        public IDocumentStore Store { get; }

        /// <summary>
        /// The service's status manager on the same database, without authorization.
        /// </summary>
        public AppDistributionStatusManager StatusManager { get; }

        /// <summary>
        /// Adds a Security rule at the repository stand-in by which the test user (TEST/tester, as
        /// Request sends it) may read these apps.
        /// </summary>
        public async Task AllowRead(params Guid[] apps)
        {
            var rule = new JObject
            {
                ["name"] = "tester reads",
                ["category"] = "Security",
                ["resourceFilter"] = string.Join(",", apps.Select(a => "App_" + a)),
                ["rule"] = "userDirectory eq 'TEST' and userId eq 'tester'",
                ["actions"] = 2,
                ["disabled"] = false
            };
            using (var response = await Repository.PostAsync("systemrule", new StringContent(rule.ToString(), System.Text.Encoding.UTF8, "application/json")))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Changes an app at the repository stand-in (a new description), which answers once any
        /// app.update message for it is in the queue.
        /// </summary>
        public async Task UpdateApp(Guid app)
        {
            var body = new JObject { ["description"] = "changed " + Guid.NewGuid() };
            using (var response = await Repository.PutAsync($"app/{app}", new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json")))
            {
                response.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Messages about this entity in the service's queue (message_queue.messages).
        /// </summary>
        public async Task<long> QueuedMessages(Guid entity)
        {
            using (var connection = await new DbConnectionFactory(NullLoggerFactory.Instance).ConnectAsync(Postgres, CancellationToken.None))
            using (var command = new NpgsqlCommand("SELECT count(*) FROM message_queue.messages WHERE payload->>'entityId' = @id", connection))
            {
                command.Parameters.AddWithValue("id", entity.ToString());
                return (long)await command.ExecuteScalarAsync();
            }
        }

        /// <summary>
        /// What a tenant of the hybrid deployment stand-in received: apps, collections with their items, files.
        /// </summary>
        public async Task<JObject> Received(string tenant)
        {
            return JObject.Parse(await HybridDeployment.GetStringAsync($"tenants/{tenant}/received"));
        }

        /// <summary>
        /// Runs the action while a host of the service (see WithServiceHost) handles app.update messages:
        /// what SubscriptionHostService starts once the licence is valid - the notification/mq
        /// subscriptions at the repository, the message queue and the event manager's handlers - started
        /// here directly, past the licence check; stopped and removed afterwards.
        /// </summary>
        public Task WithMessageQueue(Func<Task> action, params string[] settings)
        {
            return WithServiceHost(async services =>
            {
                var subscriptions = services.GetRequiredService<ISubscriptionManager>();
                var queue = services.GetRequiredService<IMessageQueue>();
                var events = services.GetRequiredService<EventManager>();
                await subscriptions.AddSubscriptions();
                queue.Start();
                events.Initialize();
                try
                {
                    await action();
                }
                finally
                {
                    queue.Stop();
                    events.RemoveSubscriptions();
                    await subscriptions.RemoveSubscriptions();
                }
            }, settings);
        }

        public static async Task WaitFor(Func<Task<bool>> condition)
        {
            for (var i = 0; i < 150; i++)
            {
                if (await condition())
                {
                    return;
                }
                await Task.Delay(200);
            }
            Assert.Fail("Condition not met in time.");
        }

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
            Repository.Dispose();
            HybridDeployment.Dispose();
            Store.Dispose();
            _repository.Dispose();
            _hybridDeployment.Dispose();
            foreach (var file in _files)
            {
                File.Delete(file);
            }
        }

        private static HttpClient RepositoryClient(string pemPath, int port)
        {
            var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(pemPath));
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (request, presented, chain, errors) => presented != null && presented.RawData.SequenceEqual(certificate.RawData)
            };
            return new HttpClient(handler) { BaseAddress = new Uri($"https://localhost:{port}/qrs/") };
        }

        /// <summary>
        /// Waits until the stand-in answers a request with success; fails with its output when it ended.
        /// </summary>
        private static void WaitUntilServing(StandInProcess standIn, Func<Task<HttpResponseMessage>> request)
        {
            for (var i = 0; i < 150; i++)
            {
                if (standIn.HasExited)
                {
                    throw new InvalidOperationException("The stand-in ended:\n" + standIn.Output);
                }
                try
                {
                    var pending = request();
                    if (pending != null)
                    {
                        using (var response = pending.GetAwaiter().GetResult())
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return;
                            }
                        }
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is CryptographicException)
                {
                    // Not listening yet, or its certificate file not yet whole.
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("The stand-in did not answer:\n" + standIn.Output);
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
