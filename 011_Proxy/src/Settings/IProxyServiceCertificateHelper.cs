/*
 * Declares storing a certificate taken from a given IProxySettings; nothing is returned.
 */
namespace Proxy.Settings
{
    public interface IProxyServiceCertificateHelper
    {
        void StoreCertificate(IProxySettings proxySettings);
    }
}
