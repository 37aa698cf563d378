/*
 * A plain settable holder implementing IJwtConfiguration; its parameterless constructor lets
 * binding code create it before filling the properties.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public class JwtConfiguration : IJwtConfiguration
    {
        public JwtConfiguration()
        {
        }

        public string Alg { get; set; }

        public string Audience { get; set; }

        public IEnumerable<ClaimConfiguration> Claims { get; set; }

        public int Expiration { get; set; }

        public string Issuer { get; set; }

        public string SigningKey { get; set; }
    }
}
