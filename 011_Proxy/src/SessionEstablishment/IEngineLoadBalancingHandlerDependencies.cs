/*
 * Exposes a single read-only boolean, ProxyEngineSsl.
 */
namespace Proxy.SessionEstablishment
{
    public interface IEngineLoadBalancingHandlerDependencies
    {
        bool ProxyEngineSsl { get; }
    }
}
