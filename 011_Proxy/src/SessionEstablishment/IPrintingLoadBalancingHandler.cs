namespace Proxy.SessionEstablishment
{
    /// <summary>
    /// Load balancing of printing requests.
    /// </summary>
    public interface IPrintingLoadBalancingHandler : ILoadBalancingHandler
    {
    }
}
