/*
 * Three app-level switches, all defaulting to true, each created by an explicit conversion from a
 * plain bool into a configuration value.
 */
using Garvovex.Sense.Common.Configuration;

namespace Scheduler.Core
{
    public class NodeConfigAppConfig : INodeConfigBase
    {
        public NodeConfigValue<bool> DisableLegacyTaskEventTriggerBehavior { get; } = (NodeConfigValue<bool>)true;

        public NodeConfigValue<bool> DisableLegacyLoadBalancingBehavior { get; } = (NodeConfigValue<bool>)true;

        public NodeConfigValue<bool> DisableRepositoryAccessTimeoutMechanism { get; } = (NodeConfigValue<bool>)true;
    }
}
