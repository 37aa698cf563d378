/*
 * Declares URL parsing for a connection and its request headers, returning one of the
 * UrlParserResult outcomes.
 */
using Proxy.Core.Connection;
using Garvovex.Sense.Communication.Communication.Header;

namespace Proxy.SessionEstablishment.Parsing
{
    public interface IUrlParser
    {
        UrlParserResult ParseUri(IConnectionData connectionData, IHttpRequestHeaders headers);
    }
}
