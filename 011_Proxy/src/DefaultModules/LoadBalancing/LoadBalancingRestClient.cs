/*
 * Sends engine prioritization to a remote load-balancing service. It posts the LoadBalancingData
 * to the "loadbalancing/prioritize" route under the configured service URI, using the shared
 * ProxyRestClient call helper.
 */
using System;
using Proxy.Communication.Rest;
using Proxy.Core;
using Proxy.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Logging;
using LoadBalancingLogic;

namespace Proxy.DefaultModules.LoadBalancing
{
    public class LoadBalancingRestClient : ProxyRestClient, ILoadBalancingRestClient
    {
        public LoadBalancingRestClient(IBaseRESTClientFactory restClientFactory, IQSLogManager logManager, Uri serviceUri)
            : base(restClientFactory, logManager, serviceUri)
        {
        }

        public void PrioritizeEngines(AsyncHandler<LoadBalancingData> asyncHandler, LoadBalancingData loadBalancingData)
        {
            // The final null is passed where other clients supply a result lambda.
            CallAsync(asyncHandler, "loadbalancing/prioritize", RESTMethod.Post, loadBalancingData, null);
        }
    }
}
