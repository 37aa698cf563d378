/*
 * Checks the claims of an already parsed JwtSecurityToken against the connection data and returns
 * a bool.
 */
using System.IdentityModel.Tokens.Jwt;
using Proxy.Core.Connection;

namespace Proxy.BotChannel
{
    public interface IBotJwtValidator
    {
        bool ValidateClaims(IConnectionData connectionData, JwtSecurityToken jwtToken);
    }
}
