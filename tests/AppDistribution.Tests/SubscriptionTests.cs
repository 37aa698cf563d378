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
            // The app no rule distributes: a message about it, if any, is left for later tests to handle.
            var app = ServiceFixture.InternalApp;
            var before = await _service.QueuedMessages(app);

            // The running service is unlicensed (its deployment service answers no licence), so it
            // subscribed to nothing and the repository's app changes go nowhere.
            await _service.UpdateApp(app);
            Assert.Equal(before, await _service.QueuedMessages(app));

            await _service.WithServiceHost(async services =>
            {
                var manager = services.GetRequiredService<ISubscriptionManager>();
                await manager.AddSubscriptions();
                Assert.True(await manager.KeepAlive());
                // While subscribed, a change of an app is an app.update message in the service's queue.
                await _service.UpdateApp(app);
                Assert.Equal(before + 1, await _service.QueuedMessages(app));

                await manager.RemoveSubscriptions();
                Assert.False(await manager.KeepAlive());
                await _service.UpdateApp(app);
                Assert.Equal(before + 1, await _service.QueuedMessages(app));
            });
        }
    }
}
