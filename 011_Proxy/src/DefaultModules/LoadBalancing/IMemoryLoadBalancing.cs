namespace Proxy.DefaultModules.LoadBalancing
{
    /// <summary>
    /// The in-memory load balancing module, used when a virtual proxy names no load balancing module.
    /// </summary>
    public interface IMemoryLoadBalancing : ILoadBalancingClient
    {
    }
}
