/*
 * Wraps X509Chain behind IX509ChainWrapper. Policy and status are read through, and Build forwards
 * the certificate. Set ChainPolicy before calling Build, and read statuses and elements after it.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public class X509ChainWrapper : IX509ChainWrapper
    {
        private readonly X509Chain _chain;

        public X509ChainWrapper(X509Chain chain)
        {
            _chain = chain;
        }

        public X509ChainPolicy ChainPolicy
        {
            get { return _chain.ChainPolicy; }
        }

        public X509ChainStatus[] ChainStatus
        {
            get { return _chain.ChainStatus; }
        }

        public IX509ChainElementWrapper[] ChainElements
        {
            // Builds a new array of new element wrappers on every read.
            get { return _chain.ChainElements.Cast<X509ChainElement>().Select(e => (IX509ChainElementWrapper)new X509ChainElementWrapper(e)).ToArray(); }
        }

        public void Build(X509Certificate2 certificate)
        {
            // The bool returned by X509Chain.Build is discarded, so the outcome must be judged
            // from ChainStatus.
            _chain.Build(certificate);
        }
    }
}
