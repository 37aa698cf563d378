using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// One certificate of a built chain, with that element's own status flags.
    /// </summary>
    public interface IX509ChainElementWrapper
    {
        X509Certificate2 Certificate { get; }

        X509ChainStatus[] ChainElementStatus { get; }
    }
}
