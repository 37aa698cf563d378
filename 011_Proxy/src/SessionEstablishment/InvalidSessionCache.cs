/*
 * Detects repeated requests per cookie session id by remembering the original request URI in the
 * process-wide default MemoryCache. Only WebSocket, web server authentication, JWT authentication
 * and refresh routes are checked. IsRequestBurst reports a burst when a URI is already cached for
 * the cookie and differs from the current one after URL-decoding, except on refresh routes.
 * Otherwise it tries to store the current URI with a sliding expiration. A zero expiration turns
 * the check off, and one lock serializes the lookup and the add.
 */
using System;
using System.Runtime.Caching;
using System.Web;
using Proxy.Core.Connection;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Proxy.SessionEstablishment
{
    [IoCSingleton]
    public sealed class InvalidSessionCache : IInvalidSessionCache
    {
        #region Constructor

        /// <summary>
        /// Zero disables burst detection; otherwise an entry expires once it has gone this long
        /// without being read.
        /// </summary>
        private readonly TimeSpan _slidingExpiration;
        private readonly MemoryCache _sessionCache = MemoryCache.Default;
        private readonly object _lockObject = new object();

        public InvalidSessionCache( TimeSpan slidingExpiration )
        {
            _slidingExpiration = slidingExpiration;
        }

        #endregion

        public bool IsRequestBurst( Request request, string cookieSessionId )
        {
            // True when the URIs differ after decoding, so "/a%20b" and "/a b" count as the same
            // URI.
            bool DecodeAndCompare( string uriFromSession, string originalUri )
            {
                return HttpUtility.UrlDecode( uriFromSession ) != HttpUtility.UrlDecode( originalUri );
            }

            if ( _slidingExpiration == TimeSpan.Zero ) return false;
            
            // All other route types return false without reading or writing the cache.
            if ( request.RouteType == ProxyRouteType.Websocket ||
                 request.RouteType == ProxyRouteType.WebServerAuthentication ||
                 request.RouteType == ProxyRouteType.JwtAuthentication ||
                 request.RouteType == ProxyRouteType.Refresh )
            {
                // Holding the lock across Get and Add keeps the check and the store atomic for
                // concurrent requests.
                lock ( _lockObject )
                {
                    var sessionFromCache = _sessionCache.Get( cookieSessionId )?.ToString();
                    // Refresh routes never report a burst, but they still fall through to the Add
                    // below.
                    if ( !string.IsNullOrEmpty( sessionFromCache ) && DecodeAndCompare( sessionFromCache, request.Uri.OriginalString ) &&
                         request.RouteType != ProxyRouteType.Refresh )
                    {
                        return true;
                    }

                    // MemoryCache.Add leaves an existing entry in place, so the first URI stored
                    // for a cookie stays until it expires; each Get above also renews its sliding
                    // expiration.
                    _sessionCache.Add( cookieSessionId, request.Uri.OriginalString,
                        new CacheItemPolicy { SlidingExpiration = _slidingExpiration }, null );
                }
            }

            return false;
        }

        #region IDisposable interface implementation

        public void Dispose()
        {
            _sessionCache.Dispose();
        }

        #endregion
    }
}
