/*
 * Bundles five read-only services: the system and audit IQSLog logs, IPerformanceInfo counters,
 * the IProxyEnvironment and the IProxyConfiguration.
 */
using Proxy.Monitoring;
using Proxy.Settings;
using Garvovex.Sense.Logging;

namespace Proxy.SessionEstablishment
{
    public interface ILoadBalancingHandlerDependencies
    {
        IQSLog SystemLog { get; }
        IQSLog AuditLog { get; }
        IPerformanceInfo PerformanceInfo { get; }
        IProxyEnvironment Environment { get; }
        IProxyConfiguration ProxyConfiguration { get; }
    }
}
