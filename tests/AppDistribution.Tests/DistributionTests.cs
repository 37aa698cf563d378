using System;
using System.Linq;
using System.Threading.Tasks;
using AppDistributionService.Model;
using Marten;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppDistribution.Tests
{
    /// <summary>
    /// The background job behind the licence check, end to end: an app changed at the repository stand-in
    /// becomes an app.update message in PostgreSQL, which a host of the service (its own Startup, the queue
    /// started past the licence check) hands through the advisory lock to UpdateHandler; SyncAppWorkflow
    /// copies the app to the deployments the distribution rules allow, at the hybrid deployment stand-in's
    /// tenants.
    /// </summary>
    [Collection("service")]
    public class DistributionTests
    {
        private readonly ServiceFixture _service;

        public DistributionTests(ServiceFixture service)
        {
            _service = service;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task UpdatedApp_GoesToAllowedDeploymentInItsTagCollections(bool chunkedUploads)
        {
            var app = ServiceFixture.SalesApp;
            // Rows of earlier runs go first, so the row seen is this sync's.
            await _service.StatusManager.Purge(app, ServiceFixture.TenantOneDeployment);
            await _service.WithMessageQueue(async () =>
            {
                await _service.UpdateApp(app);
                // The message is deleted once handled.
                await ServiceFixture.WaitFor(async () => await _service.QueuedMessages(app) == 0);
            }, $"--Features:ChunkedUploads={chunkedUploads}");

            var tenant = await _service.Received("one");
            var imported = Assert.Single(tenant["apps"], a => (string)a["sourceId"] == app.ToString());
            Assert.Equal("Sales", (string)imported["name"]);
            Assert.Equal("autoreplace", (string)imported["mode"]);
            // Chunked uploads go through the tenant's tus temp contents, then the import names the file.
            Assert.Equal(chunkedUploads, (string)imported["fileId"] != null);
            // Filed as an item of the app in the collections named by its tags.
            foreach (var tag in new[] { "Finance", "Sales dashboards" })
            {
                var collection = Assert.Single(tenant["collections"], c => (string)c["name"] == tag);
                var item = Assert.Single(collection["items"]);
                Assert.Equal((string)imported["id"], (string)item["resourceId"]);
                Assert.Equal("app", (string)item["resourceType"]);
            }

            var status = Assert.Single(await Statuses(app));
            Assert.Equal(ServiceFixture.TenantOneDeployment, status.DeploymentId);
            Assert.Equal("Cloud tenant one", status.DeploymentName);
            Assert.Equal("Sales", status.SourceAppName);
            Assert.Equal(DistributionStatus.Success, status.DistributionStatus);
        }

        [Fact]
        public async Task AppTheRulesDoNotAllow_GoesNowhere_AndAFailingDeploymentGetsAFailureRow()
        {
            await _service.StatusManager.Purge(ServiceFixture.BudgetApp, ServiceFixture.FailingDeployment);
            await _service.WithMessageQueue(async () =>
            {
                await _service.UpdateApp(ServiceFixture.InternalApp);
                await _service.UpdateApp(ServiceFixture.BudgetApp);
                // The failing import is retried (MaxRetries), then the message is given up.
                await ServiceFixture.WaitFor(async () =>
                    await _service.QueuedMessages(ServiceFixture.InternalApp) == 0 && await _service.QueuedMessages(ServiceFixture.BudgetApp) == 0);
            });

            Assert.Empty(await Statuses(ServiceFixture.InternalApp));
            foreach (var tenant in new[] { "one", "failing" })
            {
                var received = await _service.Received(tenant);
                Assert.DoesNotContain(received["apps"], a => (string)a["sourceId"] == ServiceFixture.InternalApp.ToString() || (string)a["sourceId"] == ServiceFixture.BudgetApp.ToString());
            }

            var failed = Assert.Single(await Statuses(ServiceFixture.BudgetApp));
            Assert.Equal(ServiceFixture.FailingDeployment, failed.DeploymentId);
            Assert.Equal(DistributionStatus.Failure, failed.DistributionStatus);
            Assert.StartsWith("Failure when 'Download and send app to Elastic'", failed.ErrorMessage);
        }

        private async Task<System.Collections.Generic.IReadOnlyList<AppDistributionStatus>> Statuses(Guid app)
        {
            using (var session = _service.Store.QuerySession())
            {
                return await session.Query<AppDistributionStatus>().Where(s => s.SourceAppId == app).ToListAsync();
            }
        }
    }
}
