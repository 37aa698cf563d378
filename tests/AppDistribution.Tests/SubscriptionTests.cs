using System.Linq;
using System.Threading.Tasks;
using AppDistributionService.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AppDistribution.Tests
{
    [Collection("service")]
    public class SubscriptionTests
    {
        private readonly ServiceFixture _service;

        public SubscriptionTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task Subscriptions_AreRegisteredPingedAndRemovedAtTheRepository()
        {
            // The running service is unlicensed (its deployment service answers no licence), so it
            // registered nothing.
            Assert.Empty(_service.Remote.Subscriptions);

            await _service.WithServiceHost(async services =>
            {
                var manager = services.GetRequiredService<ISubscriptionManager>();
                await manager.AddSubscriptions();

                var subscription = Assert.Single(_service.Remote.Subscriptions).Value;
                Assert.Equal("app-distribution-service", (string)subscription["serviceName"]);
                Assert.Equal("App", (string)subscription["entityTypeName"]);
                Assert.Equal("app.update", (string)subscription["topic"]);
                Assert.True(await manager.KeepAlive());

                await manager.RemoveSubscriptions();
                Assert.Empty(_service.Remote.Subscriptions);
                Assert.False(await manager.KeepAlive());
            });
        }
    }
}
