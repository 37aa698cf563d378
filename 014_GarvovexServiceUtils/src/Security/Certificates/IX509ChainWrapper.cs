using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public interface IX509ChainWrapper
    {
        X509ChainPolicy ChainPolicy { get; }

        X509ChainStatus[] ChainStatus { get; }

        IX509ChainElementWrapper[] ChainElements { get; }

        /// <summary>
        /// Fills ChainStatus and ChainElements, so set ChainPolicy before calling.
        /// </summary>
        void Build(X509Certificate2 certificate);
    }
}
