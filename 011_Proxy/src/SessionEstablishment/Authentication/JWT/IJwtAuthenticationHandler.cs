/*
 * Declares reading a BaseUser from connection data, and reports through an out flag whether the
 * request was replayed.
 */
using ModuleBase;
using Proxy.Core.Connection;

namespace Proxy.SessionEstablishment.Authentication.JWT
{
    public interface IJwtAuthenticationHandler
    {
        BaseUser GetAuthenticatedUser(IConnectionData connectionData, out bool isReplayedRequest);
    }
}
