/*
 * Exposes a single X509ChainElement through IX509ChainElementWrapper, reading its certificate and
 * status array straight from the wrapped element on every access.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public class X509ChainElementWrapper : IX509ChainElementWrapper
    {
        private readonly X509ChainElement _chainElement;

        public X509ChainElementWrapper(X509ChainElement chainElement)
        {
            _chainElement = chainElement;
        }

        public X509Certificate2 Certificate
        {
            get { return _chainElement.Certificate; }
        }

        public X509ChainStatus[] ChainElementStatus
        {
            get { return _chainElement.ChainElementStatus; }
        }
    }
}
