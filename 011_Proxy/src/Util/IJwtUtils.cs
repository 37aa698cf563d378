/*
 * Declares JWT helpers: build an auth header from a user directory, user id and proxy session id,
 * map a subject claim to a BaseUser, and convert Unix time to a DateTime.
 */
using ModuleBase;
using System;

namespace Proxy.Util
{
    public interface IJwtUtils
    {
        string GenerateAuthHeaderWithJwt(string userDirectory, string userId, string proxySessionId);
        BaseUser GetUser(string subClaim);
        DateTime FromUnixTime(long unixTime);
        TimeSpan MaxClockSkew { get; }
    }
}
