using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// Decides whether a remote certificate is trusted, for HttpClient, Kestrel and Npgsql callbacks.
    /// </summary>
    public interface ICertificateValidator
    {
        bool Validate(HttpRequestMessage message, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors);

        bool Validate(HttpRequestMessage message, X509Certificate cert, IX509ChainWrapper chain, SslPolicyErrors errors);

        bool Validate(X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors);

        bool Validate(X509Certificate cert, X509Chain chain, SslPolicyErrors errors);
    }
}
