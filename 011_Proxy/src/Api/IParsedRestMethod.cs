/*
 * Matches an incoming request against one parsed route and, on success, yields an instance that
 * can be invoked.
 */
using Proxy.Core.Connection;

namespace Proxy.Api
{
    public interface IParsedRestMethod
    {
        bool MatchRequest(Request request, out IRestMethodInstance restMethodInstance);
    }
}
