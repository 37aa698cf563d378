using System;

namespace Proxy.SessionEstablishment
{
    /// <summary>
    /// Load balancing of engine requests.
    /// </summary>
    public interface IEngineLoadBalancingHandler : ILoadBalancingHandler, IDisposable
    {
    }
}
