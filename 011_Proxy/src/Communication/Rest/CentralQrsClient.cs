/*
 * Makes user-related REST calls to the central repository service through the inherited CallAsync,
 * each with an extra header from GenerateProxyServiceAccountHeader and a bool result for the
 * handler. One GET syncs a logged-in user by directory and id, and one PUT stores that user's SAML
 * attributes.
 */
using System;
using System.Linq;
using Garvovex.Sense.Common.Communication.REST.Client;
using Proxy.Core;
using Proxy.Domain.Model;
using Garvovex.Sense.Logging;
using ModuleBase;

namespace Proxy.Communication.Rest
{
    public class CentralQrsClient : ProxyRestClient, ICentralQrsClient
    {
        public CentralQrsClient(IBaseRESTClientFactory restClientFactory, IQSLogManager logManager, Uri serviceUri) : base(restClientFactory, logManager, serviceUri)
        {
        }

        public void SyncLoggedInUser(AsyncHandler<bool> asyncHandler, BaseUser user)
        {
            CallAsync(asyncHandler, "qrs/user/sync/" + user.UserDirectory + "/" + user.UserId, RESTMethod.Get, null, null, additionalHeaders: GenerateProxyServiceAccountHeader());
        }

        public void SaveSamlUserAttributes(AsyncHandler<bool> asyncHandler, BaseUser user)
        {
            // Each attribute pair becomes one UserAttribute, and the array is the PUT body; an
            // empty attribute list gives an empty array.
            var array = user.Attributes.Select(x => new UserAttribute { AttributeType = x.Attribute, AttributeValue = x.Value }).ToArray();
            CallAsync(asyncHandler, "qrs/user/attributes?userdirectory=" + user.UserDirectory + "&userid=" + user.UserId, RESTMethod.Put, array, null, additionalHeaders: GenerateProxyServiceAccountHeader());
        }
    }
}
