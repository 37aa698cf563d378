using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AppDistributionService.Event;
using AppDistributionService.Model;
using Marten;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Garvovex.ServiceUtils.Configuration;
using Xunit;

namespace AppDistribution.Tests
{
    /// <summary>
    /// The app.update handling behind the licence check: the handler and workflow are taken from
    /// the service's own Startup registrations (the host is built, not started) and called directly.
    /// </summary>
    [Collection("service")]
    public class SyncTests
    {
        private readonly ServiceFixture _service;

        public SyncTests(ServiceFixture service)
        {
            _service = service;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task UpdateNotification_CopiesPublishedAppToAllowedDeploymentAndFilesItInTagCollections(bool chunkedUploads)
        {
            var remote = _service.Remote;
            var appId = Guid.NewGuid();
            var allowed = Guid.NewGuid();
            var denied = Guid.NewGuid();
            remote.Deployments[allowed] = "allowed-deployment";
            remote.Deployments[denied] = "denied-deployment";
            remote.DistributionRules[appId] = new[] { allowed };
            remote.AppFiles[appId] = Encoding.UTF8.GetBytes("app file " + appId);
            var tag = "Finance-" + appId.ToString("N").Substring(0, 6);
            remote.Apps[appId] = JObject.FromObject(new
            {
                id = appId,
                name = "Sales",
                published = true,
                customProperties = new[] { new { definition = new { name = "Tags" }, value = tag } }
            });

            await _service.WithServiceHost(async services =>
            {
                var handler = services.GetRequiredService<UpdateHandler>();
                await handler.HandleEvent(new UpdateNotificationsEvent { ResourceId = appId.ToString() });
            }, $"--Features:ChunkedUploads={chunkedUploads}");

            // The app file went to the allowed deployment's tenant, as an item filed in the tag's collection.
            var imported = Assert.Single(remote.ImportedApps, a => Encoding.UTF8.GetString(a.Value) == "app file " + appId);
            // Chunked uploads go through the tenant's temp contents (tus) before the import.
            Assert.Equal(chunkedUploads, remote.TempFiles.Values.Any(f => Encoding.UTF8.GetString(f.ToArray()) == "app file " + appId));
            var item = Assert.Single(remote.Items.Values, i => (string)i["resourceId"] == imported.Key);
            Assert.Equal("app", (string)item["resourceType"]);
            var collection = Assert.Single(remote.Collections, c => c.Value == tag);
            Assert.Contains((collection.Key, (string)item["Id"]), remote.CollectionItems);

            var statuses = await _service.Store.QuerySession().Query<AppDistributionStatus>().Where(s => s.SourceAppId == appId).ToListAsync();
            var status = Assert.Single(statuses);
            Assert.Equal(allowed, status.DeploymentId);
            Assert.Equal("allowed-deployment", status.DeploymentName);
            Assert.Equal("Sales", status.SourceAppName);
            Assert.Equal(DistributionStatus.Success, status.DistributionStatus);
        }
    }
}
