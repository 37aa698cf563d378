/*
 * Fetches the list of Capability items and delivers it through an AsyncHandler.
 */
using System.Collections.Generic;
using Proxy.Core;

using Proxy.Domain.Model;

namespace Proxy.Communication.Rest
{
    public interface ICapabilityClient
    {
        void GetCapabilities(AsyncHandler<List<Capability>> asyncHandler);
    }
}
