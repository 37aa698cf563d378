/*
 * Declares two authentication steps that report completion through an AsyncHandler callback
 * instead of a return value.
 */
using Proxy.Core;

namespace Proxy.SessionEstablishment.Authentication
{
    public interface IAuthenticationHandler
    {
        void Authenticate(AsyncHandler onCompleteHandler);
        void CheckAuthenticationClaims(AsyncHandler onCompleteHandler);
    }
}
