/*
 * ShouldBeCached judges a response from the connection and its headers. Store keeps a wrapped
 * stream's content together with those headers, and Retrieve looks up a CachedHttpItem for a
 * connection.
 */
using Garvovex.Sense.Communication.Communication;
using Proxy.Communication.Streams;
using Garvovex.Sense.Communication.Communication.Header;
using Proxy.Core.Connection;

namespace Proxy.Communication.Cache
{
    public interface IHttpContentCache
    {
        void Store(IConnectionData connectionData, ICacheWrapperAsyncStream cacheStream, IHttpResponseHeaders responseHeaders);

        CachedHttpItem Retrieve(IConnectionData connectionData);

        bool ShouldBeCached(IConnectionData connectionData, IHttpResponseHeaders responseHeaders);
    }
}
