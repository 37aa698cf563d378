/*
 * TLS settings: when Enable is true, Validate requires ServerCertificate, and a RootCertificate
 * turns on client-certificate checks.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class SecurityConfiguration
    {
        public bool Enable { get; set; }
        public CertificateConfiguration ServerCertificate { get; set; }
        public CertificateConfiguration RootCertificate { get; set; }
    }
}
