using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// Gives the certificate to use for a URL (an empty URL asks for the provider's only one).
    /// </summary>
    public interface ICertificateProvider
    {
        X509Certificate2 GetCertificate(string url);
    }
}
