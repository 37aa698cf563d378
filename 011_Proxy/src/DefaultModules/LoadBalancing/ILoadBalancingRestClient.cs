namespace Proxy.DefaultModules.LoadBalancing
{
    /// <summary>
    /// A load balancing module reached over REST at a virtual proxy's LoadBalancingModuleBaseUri.
    /// </summary>
    public interface ILoadBalancingRestClient : ILoadBalancingClient
    {
    }
}
