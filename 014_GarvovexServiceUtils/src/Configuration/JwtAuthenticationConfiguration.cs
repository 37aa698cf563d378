/*
 * Holds JWT bearer settings for SecurityConfigurationService. Enable gates the whole setup, and
 * the Validate flags and the issuer and audience lists are copied into the token validation
 * parameters.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public class JwtAuthenticationConfiguration
    {
        public bool Enable { get; set; }

        public bool ValidateIssuerSigningKey { get; set; }
        public IEnumerable<SigningKey> IssuerSigningKeys { get; set; }

        public bool ValidateIssuer { get; set; }
        public IEnumerable<string> ValidIssuers { get; set; }
        public bool ValidateLifetime { get; set; }

        public bool ValidateAudience { get; set; }
        public IEnumerable<string> ValidAudiences { get; set; }

        public string JwksUri { get; set; }
        /// <summary>
        /// Nullable, so a missing setting stays null rather than zero.
        /// </summary>
        public int? JwksRefreshIntervalSeconds { get; set; }

        public RetryPolicyConfiguration JwksRetryPolicy { get; set; }
    }
}
