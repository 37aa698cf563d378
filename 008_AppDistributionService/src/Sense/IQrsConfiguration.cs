using Garvovex.ServiceUtils.Configuration;
using System.Collections.Generic;

namespace AppDistributionService.Sense
{
    /// <summary>
    ///     An interface which defines access to Sense Repository Service
    /// </summary>
    public interface IQrsConfiguration
    {
        /// <summary>
        ///     For use mode = certoptions, URL to Sense Repository Service. E.g. https://${SENSE_SERVICE_NAME}:4242
        ///     For use mode = jwtInsecure, URL to Sense Proxy Service. E.g. https://${SENSE_SERVICE_NAME}
        /// </summary>
        string Url { get; set; }

        /// <summary>
        ///     Optional. Headers you want included in each outgoing HTTP request.
        /// </summary>
        IDictionary<string, string> Headers { get; set; }

        /// <summary>
        ///     Only required if using client certificate. Certificate and private key used to connect to Sense server.
        /// </summary>
        CertificateConfiguration ClientCertificate { get; set; }

        /// <summary>
        ///     Only required if using client certificate. Root certificate of Sense.
        /// </summary>
        CertificateConfiguration RootCertificate { get; set; }

        /// <summary>
        /// Address the repository calls back with change notifications after subscribing.
        /// </summary>
        string CallbackUrl { get; set; }

        /// <summary>
        ///     Only required for mode = JwtInsecure or Jwt. JWT configuration properties.
        /// </summary>
        JwtConfiguration Jwt { get; set; }

        /// <summary>
        ///     Optional. Can be specified to override the default retry policy, or set to 'null' to discard it.
        /// </summary>
        RetryPolicyConfiguration RetryPolicy { get; set; }

        /// <summary>
        ///     Request timeout in seconds.
        /// </summary>
        int TimeOutInSeconds { get; set; }
    }
}
