/*
 * Answers load queries with the helper's current load and the local scheduler's ID; unlike the
 * heartbeat path, the load value is passed on without checking for the invalid marker.
 */
using Scheduler.Core.Resource;
using Scheduler.Communication.Settings;
using Scheduler.Domain.Model;
using Scheduler.Slave.Master;

namespace Scheduler.Slave.Resources
{
    /// <summary>
    /// Provides information about current load on slave
    /// </summary>
    public class LoadBalancingResource : ILoadBalancingResource
    {
        private readonly ILoadBalanceHelper _loadBalanceHelper;
        private readonly ISettingsManager _settings;

        /// <summary>Initializes a new instance of the <see cref="LoadBalancingResource" /> class.</summary>
        public LoadBalancingResource(ILoadBalanceHelper loadBalanceHelper, ISettingsManager settings)
        {
            _loadBalanceHelper = loadBalanceHelper;
            _settings = settings;
        }

        /// <inheritdoc/>
        public CurrentLoad GetCurrentLoad()
        {
            var curentLoad = _loadBalanceHelper.CurrentLoad;

            // When no local scheduler is configured yet, the ID is reported as Guid.Empty.
            var id = _settings.LocalScheduler?.ID ?? System.Guid.Empty;

            return new CurrentLoad() { Load = curentLoad, Id = id };
        }
    }
}
