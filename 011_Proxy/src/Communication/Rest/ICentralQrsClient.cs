/*
 * Sends a BaseUser, or that user's SAML attributes, and reports a bool result through the handler.
 */
using ModuleBase;
using Proxy.Core;

namespace Proxy.Communication.Rest
{
    public interface ICentralQrsClient
    {
        void SyncLoggedInUser(AsyncHandler<bool> asyncHandler, BaseUser user);

        void SaveSamlUserAttributes(AsyncHandler<bool> asyncHandler, BaseUser user);
    }
}
