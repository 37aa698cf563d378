/*
 * Holds the settings for reaching the QRS endpoint: its address, headers, client and root PEM
 * certificates, callback address, JWT and retry settings, all marked required for validation, plus
 * a request time-out.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.Sense
{
    public class QrsConfiguration : IQrsConfiguration
    {
        public QrsConfiguration()
        {
            // The time-out stays at 300 seconds unless configuration binding sets another value;
            // unlike the other members it is not required.
            TimeOutInSeconds = 300; // Default
        }

        public int TimeOutInSeconds { get; set; }

        [Required]
        public string Url { get; set; }

        [Required]
        public IDictionary<string, string> Headers { get; set; }

        [Required, PemCertificateValidator]
        public CertificateConfiguration ClientCertificate { get; set; }

        [Required, PemCertificateValidator]
        public CertificateConfiguration RootCertificate { get; set; }

        [Required]
        public string CallbackUrl { get; set; }

        [Required]
        public JwtConfiguration Jwt { get; set; }

        [Required]
        public RetryPolicyConfiguration RetryPolicy { get; set; }
    }
}
