/*
 * Requests the capability list from the service with an asynchronous GET through the inherited
 * CallAsync, sending no body, and hands the result to the caller's handler as a list of
 * Capability.
 */
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Client;
using Proxy.Core;
using Proxy.Domain.Model;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.Rest
{
    public class CapabilityClient : ProxyRestClient, ICapabilityClient
    {
        public CapabilityClient(IBaseRESTClientFactory restClientFactory, IQSLogManager logManager, System.Uri serviceUri) : base(restClientFactory, logManager, serviceUri)
        {
        }

        public void GetCapabilities(AsyncHandler<List<Capability>> asyncHandler)
        {
            CallAsync(asyncHandler, "api/capability/v1/list", RESTMethod.Get, null, null);
        }
    }
}
