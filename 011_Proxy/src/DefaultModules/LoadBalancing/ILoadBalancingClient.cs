/*
 * Prioritizes engines for LoadBalancingData and returns the result through an AsyncHandler.
 */
using Proxy.Core;
using LoadBalancingLogic;

namespace Proxy.DefaultModules.LoadBalancing
{
    public interface ILoadBalancingClient
    {
        void PrioritizeEngines(AsyncHandler<LoadBalancingData> asyncHandler, LoadBalancingData loadBalancingData);
    }
}
