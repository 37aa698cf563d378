/*
 * Settings for reaching the hybrid deployment service: base URL, extra headers, retry policy, JWT
 * settings, client and root certificates, and a timeout in seconds.
 */
using System.Collections.Generic;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.Deployments
{
    public interface IHybridDeploymentConfiguration
    {
        string Url { get; set; }

        IDictionary<string, string> Headers { get; set; }

        RetryPolicyConfiguration RetryPolicy { get; set; }

        JwtConfiguration Jwt { get; set; }

        CertificateConfiguration ClientCertificate { get; set; }

        CertificateConfiguration RootCertificate { get; set; }

        int TimeOutInSeconds { get; set; }
    }
}
