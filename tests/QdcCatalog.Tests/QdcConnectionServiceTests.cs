using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Marten;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Persistence.Pgsql;
using QdcCatalogService.DataAccess;
using QdcCatalogService.Model;
using QdcCatalogService.QdcProxy;
using Xunit;

namespace QdcCatalog.Tests
{
    /// <summary>
    /// The QDC server stand-in on a free HTTPS localhost port, and a Marten store on the
    /// PostgreSQL database app_distribution_test that .ci/run creates.
    /// </summary>
    public class QdcFixture : IDisposable
    {
        public const string User = "qdc";
        public const string Password = "qdc-secret";

        private readonly WebApplication _server;

        public QdcFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // A new GUID per fixture gives each fixture its own certificate file.
            CertPath = Path.Combine(Path.GetTempPath(), $"qdc-tests-{Guid.NewGuid():N}.pem");
            _server = QdcServerStandIn.Program.Build(new[]
            {
                $"--urls=https://localhost:{port}", $"--QdcServer:User={User}", $"--QdcServer:Password={Password}",
                $"--QdcServer:CertificateOut={CertPath}", "--Logging:LogLevel:Default=Warning"
            });
            // Blocks until the server is listening, so the constructor returns only once the URL
            // works.
            _server.StartAsync().GetAwaiter().GetResult();
            // The service's base address includes the /qdc path; the tests also check that a
            // trailing slash is accepted.
            Url = $"https://localhost:{port}/qdc";

            // The password is passed as Base64 of its UTF-16 bytes, not as plain text.
            var postgres = new PostgresConfiguration
            {
                Host = "localhost",
                Port = 5432,
                Database = "app_distribution_test",
                Username = "app_distribution",
                Password = Convert.ToBase64String(Encoding.Unicode.GetBytes("app_distribution"))
            };
            Store = DocumentStore.For(options =>
            {
                options.Connection(new DbConnectionFactory(NullLoggerFactory.Instance).Create(postgres, CancellationToken.None).ConnectionString);
                options.DatabaseSchemaName = "qdc_catalog_service";
            });
        }

        public string Url { get; }

        public string CertPath { get; }

        public IDocumentStore Store { get; }

        /// <summary>
        /// Every call gives a new service with empty in-memory state over the shared store; only
        /// what SetServer persisted carries over between services.
        /// </summary>
        public QdcConnectionService CreateService() => new QdcConnectionService(new SessionProvider(Store));

        public void Dispose()
        {
            // The store is disposed before the server is stopped, and each step blocks until it is
            // done.
            Store.Dispose();
            _server.StopAsync().GetAwaiter().GetResult();
        }
    }

    public class QdcConnectionServiceTests : IClassFixture<QdcFixture>
    {
        private readonly QdcFixture _qdc;

        public QdcConnectionServiceTests(QdcFixture qdc)
        {
            _qdc = qdc;
        }

        [Fact]
        public async Task GeLoginToken_ReturnsXsrfTokenAndItsCookie()
        {
            // The result is a list: the token is at index 0 and the Set-Cookie value carrying it
            // is at index 1.
            var token = await _qdc.CreateService().GeLoginToken(new Uri(_qdc.Url), _qdc.CertPath);

            Assert.Equal(2, token.Count);
            // The token must be 32 uppercase hexadecimal characters.
            Assert.Matches("^[0-9A-F]{32}$", token[0]);
            Assert.StartsWith($"XSRF-TOKEN={token[0]};", token[1]);

            // An unreachable server gives no token.
            Assert.Empty(await _qdc.CreateService().GeLoginToken(new Uri("https://localhost:1/qdc"), _qdc.CertPath));
        }

        [Fact]
        public async Task TestServer_AcceptsOnlyTheRightPassword()
        {
            var service = _qdc.CreateService();

            Assert.True(await service.TestServer(_qdc.Url, QdcFixture.User, QdcFixture.Password, _qdc.CertPath));
            // A trailing slash on the server URL makes no difference.
            Assert.True(await service.TestServer(_qdc.Url + "/", QdcFixture.User, QdcFixture.Password, _qdc.CertPath));
            // A wrong password or an unknown user both give false rather than an exception.
            Assert.False(await service.TestServer(_qdc.Url, QdcFixture.User, "wrong", _qdc.CertPath));
            Assert.False(await service.TestServer(_qdc.Url, "someone", QdcFixture.Password, _qdc.CertPath));
        }

        [Fact]
        public async Task SetServer_StoresServerWithEncryptedPasswordAndLogsIn()
        {
            var service = _qdc.CreateService();
            await service.SetServer(_qdc.Url, "old-user", "old-password", _qdc.CertPath);
            // The second call replaces the first server, so only one record is found below.
            await service.SetServer(_qdc.Url, QdcFixture.User, QdcFixture.Password, _qdc.CertPath);

            using (var session = _qdc.Store.QuerySession())
            {
                var servers = await session.Query<QdcServer>().ToListAsync();
                var server = Assert.Single(servers);
                Assert.Equal(QdcFixture.User, server.User);
                // The stored password differs from the plain one, while GetConnectionConfiguration
                // below hands back the plain value.
                Assert.NotEqual(QdcFixture.Password, server.Password);
            }

            var config = await service.GetConnectionConfiguration();
            Assert.Equal(QdcFixture.Password, config.Password);
            // The login leaves a JSESSIONID session cookie in the configuration.
            Assert.StartsWith("JSESSIONID=", config.Cookie);
        }

        [Fact]
        public async Task GetConnectionConfiguration_LoadsStoredServerOnceAndKeepsSession()
        {
            // One service stores the server, and a fresh one must load it from the database.
            await _qdc.CreateService().SetServer(_qdc.Url, QdcFixture.User, QdcFixture.Password, _qdc.CertPath);

            var service = _qdc.CreateService();
            var first = await service.GetConnectionConfiguration();
            var second = await service.GetConnectionConfiguration();

            Assert.Equal(new Uri(_qdc.Url), first.Server);
            Assert.Equal(QdcFixture.User, first.UserName);
            Assert.StartsWith("JSESSIONID=", first.Cookie);
            // The second call returns the same cached object, so neither a second load nor a
            // second login happens.
            Assert.Same(first, second);
        }

        [Fact]
        public async Task ResetConnectionConfiguration_NextCallLogsInAgain()
        {
            var service = _qdc.CreateService();
            await service.SetServer(_qdc.Url, QdcFixture.User, QdcFixture.Password, _qdc.CertPath);
            var before = await service.GetConnectionConfiguration();

            // The reset drops the cached configuration, so the next call logs in again and gets a
            // new session cookie.
            service.ResetConnectionConfiguration();
            var after = await service.GetConnectionConfiguration();

            Assert.NotSame(before, after);
            Assert.StartsWith("JSESSIONID=", after.Cookie);
            Assert.NotEqual(before.Cookie, after.Cookie);
        }
    }
}
