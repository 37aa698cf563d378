/*
 * Declares splitting a relative URL into a prefix and a ProxySubpath with a success flag,
 * optionally checked against an expected prefix, or finding the IVirtualProxy that matches the
 * URL.
 */
using Proxy.Settings;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Proxy.SessionEstablishment.Parsing
{
    public interface IVirtualProxyPrefixParser
    {
        bool Parse(string relativeUrl, out string prefix, out ProxySubpath proxySubpath);
        bool Parse(string relativeUrl, string expectedPrefix, out string prefix, out ProxySubpath proxySubpath);
        IVirtualProxy ParseAndFindVp(string relativeUrl);
    }
}
