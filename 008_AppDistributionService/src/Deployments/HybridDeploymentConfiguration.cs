/*
 * Holds settable settings for reaching a remote HTTP service: timeout, URL, extra headers, retry
 * policy, JWT, client and root certificates, exposed through IHybridDeploymentConfiguration.
 */
using System.Collections.Generic;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.Deployments
{
    public class HybridDeploymentConfiguration : IHybridDeploymentConfiguration
    {
        /// <summary>
        /// Defaults to 100 seconds unless configuration sets another value.
        /// </summary>
        public int TimeOutInSeconds { get; set; } = 100;
        public string Url { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public RetryPolicyConfiguration RetryPolicy { get; set; }
        public JwtConfiguration Jwt { get; set; }
        public CertificateConfiguration ClientCertificate { get; set; }
        public CertificateConfiguration RootCertificate { get; set; }
    }
}
