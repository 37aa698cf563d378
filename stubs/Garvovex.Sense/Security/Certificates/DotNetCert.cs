// Stand-in for the maker's shared framework: a certificate as the services hold it, with its
// private key when it has one.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.Sense.Communication.Security.Certificates
{
    public class DotNetCert
    {
        public DotNetCert(X509Certificate2 certificate)
        {
            MicrosoftCertificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        public X509Certificate2 MicrosoftCertificate { get; }

        /// <summary>The private key, or null when the certificate has none.</summary>
        public AsymmetricAlgorithm PrivateKey
            => MicrosoftCertificate.HasPrivateKey ? (AsymmetricAlgorithm)MicrosoftCertificate.GetRSAPrivateKey() ?? MicrosoftCertificate.PrivateKey : null;

        public string Thumbprint => MicrosoftCertificate.Thumbprint;

        public override string ToString() => MicrosoftCertificate.Subject + " (" + MicrosoftCertificate.Thumbprint + ")";
    }
}
