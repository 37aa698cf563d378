/*
 * Supplies the engine SSL flag by reading the static QPSMain.ProxyEngineSsl value on every access.
 */
using Proxy.Core;

namespace Proxy.SessionEstablishment
{
    public class EngineLoadBalancingHandlerDependencies : IEngineLoadBalancingHandlerDependencies
    {
        public bool ProxyEngineSsl { get { return QPSMain.ProxyEngineSsl; } }
    }
}
