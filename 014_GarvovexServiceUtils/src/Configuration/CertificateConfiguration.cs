/*
 * Settable holder for a certificate's file path, private key file path and password.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class CertificateConfiguration : ICertificateConfiguration
    {
        public string Path { get; set; }
        public string PrivateKeyPath { get; set; }
        public string Password { get; set; }
    }
}
