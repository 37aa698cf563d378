/*
 * Implements ICertificateValidator so that every overload returns true without reading the
 * request, certificate, chain or SslPolicyErrors, so any server certificate is accepted whatever
 * the policy errors.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// Does not validate the server certificate and simply trusts it.
    /// </summary>
    public class BypassCertificateValidator : ICertificateValidator
    {
        /// <summary>
        /// One shared instance is enough because the class holds no state.
        /// </summary>
        public static readonly ICertificateValidator Instance = new BypassCertificateValidator();

        /// <summary>
        /// Returns true even when errors has flags set; the other three overloads behave the same
        /// way.
        /// </summary>
        public bool Validate(HttpRequestMessage message, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            return true;
        }

        public bool Validate(HttpRequestMessage message, X509Certificate cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            return true;
        }

        public bool Validate(X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }

        public bool Validate(X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }
    }
}
