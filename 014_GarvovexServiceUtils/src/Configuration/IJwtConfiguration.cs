/*
 * JWT settings: algorithm name, audience, configured claims, expiration, issuer and signing key.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface IJwtConfiguration
    {
        string Alg { get; set; }
        string Audience { get; set; }
        IEnumerable<ClaimConfiguration> Claims { get; set; }
        int Expiration { get; set; }
        string Issuer { get; set; }
        string SigningKey { get; set; }
    }
}
