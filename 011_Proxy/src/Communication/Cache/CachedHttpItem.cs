/*
 * Holds one cached HTTP response body with its response headers and the UTC time it was stored,
 * and decides how a later request may use it. Age combines the stored time with the response's
 * Date and Age headers. Freshness subtracts that age from a lifetime taken from the response's
 * s-maxage or max-age, the request's max-age, or Expires minus Date. Stale reads Freshness, and
 * ValidateCacheItem walks request and response cache directives in a fixed order to choose
 * fetching, revalidating or serving. Age reads the clock on every call, so repeated calls during
 * one decision can differ slightly.
 */
using System;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.Cache
{
    /// <summary>
    /// Class that holds a static Http item inside the cache. 
    /// </summary>
    public class CachedHttpItem
    {
        /// <summary>
        /// Creates a new instance of the CachedHttpItem class.
        /// </summary>
        /// <param name="content">Http content of the cached item.</param>
        /// <param name="responseHeaders">Http headers of the cached item.</param>
        /// <param name="storedDate">Date when the header was cached</param>
        public CachedHttpItem(byte[] content, IHttpResponseHeaders responseHeaders, DateTime? storedDate = null)
        {
            // Both arguments are required, because every member below reads Content or
            // ResponseHeaders without a null check.
            Content = content ?? throw new ArgumentNullException(nameof(content));
            ResponseHeaders = responseHeaders ?? throw new ArgumentNullException(nameof(responseHeaders));

            // A missing Cache-Control is replaced with an empty header object on the passed
            // headers themselves, so Freshness and ValidateCacheItem can read its directives
            // unconditionally.
            if (ResponseHeaders.CacheControl == null)
            {
                ResponseHeaders.CacheControl = new CacheControlHeader();
            }
            // A given time is converted to UTC so Age can subtract it from DateTime.UtcNow; with
            // no time given, the current UTC time is used.
            StoredDate = storedDate?.ToUniversalTime() ?? DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the creation date of the cached item.
        /// </summary>
        public DateTime StoredDate { get; }

        /// <summary>
        /// Gets the Http content of the cached item.
        /// </summary>
        public byte[] Content { get; }

        /// <summary>
        /// Gets the Http response headers of the cached item.
        /// </summary>
        public IHttpResponseHeaders ResponseHeaders { get; }

        /// <summary>
        /// see http://tools.ietf.org/html/rfc2616#section-13.2.3
        /// </summary>
        public TimeSpan Age
        {
            get
            {
                // Apparent age is the delay between the response's Date header and the moment the
                // item was stored; with no Date header, MinValue is subtracted instead.
                var apparentAge = StoredDate - (ResponseHeaders.Date ?? DateTime.MinValue);
                if (ResponseHeaders.Age != null)
                {
                    // The larger of the apparent age and the response's Age header wins, and a
                    // negative result (Date later than the stored time) is clamped to zero below.
                    if (ResponseHeaders.Age.Value > apparentAge)
                    {
                        apparentAge = ResponseHeaders.Age.Value;
                    }
                }

                if (apparentAge < TimeSpan.Zero)
                {
                    apparentAge = TimeSpan.Zero;
                }

                // Time spent in this cache is added on top. Stored at 12:00:10 with Date 12:00:00
                // and Age 5, the apparent age is 10 s; read at 12:01:10, the result is 60 + 10 =
                // 70 s.
                var age = DateTime.UtcNow - StoredDate + apparentAge;
                return age;
            }
        }

        /// <summary>
        /// see http://aws.amazon.com/de/cloudfront/
        /// see http://tools.ietf.org/html/rfc2616#section-14.9
        /// see http://tools.ietf.org/html/rfc2616#section-13.2.4
        /// </summary>
        /// <returns>lifetime minus age</returns>
        public TimeSpan? Freshness(IHttpRequestHeaders requestHeaders)
        {
            // Lifetime precedence is s-maxage, then the response max-age, then the request max-age
            // alone, then Expires minus Date; a smaller request max-age caps either response
            // value. With s-maxage 600, request max-age 60 and an age of 30, the result is 60 - 30
            // = 30 s.
            var sMaxAge = ResponseHeaders.CacheControl.SharedMaxAge;
            var rMaxAge = requestHeaders?.CacheControl?.MaxAge;

            var maxAge = ResponseHeaders.CacheControl.MaxAge;

            if (sMaxAge != null)
            {
                if (rMaxAge != null)
                {
                    if (rMaxAge.Value < sMaxAge.Value)
                    {
                        return rMaxAge - Age;
                    }
                }

                return sMaxAge - Age;
            }

            if (maxAge != null)
            {
                if (rMaxAge != null)
                {
                    if (rMaxAge.Value < maxAge.Value)
                    {
                        return rMaxAge - Age;
                    }
                }

                return maxAge - Age;
            }

            if (rMaxAge != null)
            {
                return rMaxAge - Age;
            }

            if (ResponseHeaders.Expires != null && ResponseHeaders.Date != null)
            {
                // This branch subtracts Age, like the branches above.
                return ResponseHeaders.Expires - ResponseHeaders.Date - Age;
            }

            // With no lifetime information at all the result is null, which Stale treats as not
            // stale.
            return null;
        }

        public bool Stale(IHttpRequestHeaders requestHeaders)
        {
            // Only a known, negative freshness counts as stale; zero remaining lifetime is still
            // fresh.
            var freshness = Freshness(requestHeaders);
            return freshness != null && freshness < TimeSpan.Zero;
        }

        /// <summary>
        /// see http://tools.ietf.org/html/rfc2616#section-13.4
        /// see http://tools.ietf.org/html/rfc2616#section-14.9.4
        /// see http://dev.chromium.org/Home/chromium-security/extension-content-script-fetches
        /// </summary>
        /// <returns></returns>
        public CacheAction ValidateCacheItem(IHttpRequestHeaders requestHeaders)
        {
            // Only GET and HEAD can be answered from the cache; every other verb goes to the
            // server.
            switch (requestHeaders.Verb)
            {
                case "GET":
                case "HEAD":
                    break;
                default:
                    return CacheAction.FetchFromServer;
            }

            if (requestHeaders.CacheControl != null)
            {
                // A request no-cache or no-store bypasses the cache entirely, whereas a response
                // no-cache only forces revalidation.
                if (requestHeaders.CacheControl.NoCache || requestHeaders.CacheControl.NoStore)
                {
                    return CacheAction.FetchFromServer;
                }
            }

            if (ResponseHeaders.CacheControl.NoCache)
            {
                return CacheAction.ValidateCache;
            }

            // Checks run in order and the first match wins. A stale item with a response max-age,
            // s-maxage, must-revalidate or proxy-revalidate is therefore revalidated before any
            // request max-stale tolerance is considered.
            var stale = Stale(requestHeaders);
            if (stale && ResponseHeaders.CacheControl.SharedMaxAge != null ||
                stale && ResponseHeaders.CacheControl.MaxAge != null)
            {
                return CacheAction.ValidateCache;
            }

            if (stale)
            {
                if (ResponseHeaders.CacheControl.MustRevalidate ||
                    ResponseHeaders.CacheControl.ProxyRevalidate)
                {
                    return CacheAction.ValidateCache;
                }
            }

            // Without request directives, the decision depends on staleness alone.
            if (requestHeaders.CacheControl == null)
            {
                return stale
                    ? CacheAction.ValidateCache
                    : CacheAction.ServeFromCache;
            }

            // Request max-age is compared with the full age, independently of the lifetime chosen
            // in Freshness.
            if (requestHeaders.CacheControl.MaxAge != null &&
                Age > requestHeaders.CacheControl.MaxAge.Value)
            {
                return CacheAction.ValidateCache;
            }

            // Min-fresh demands at least that much remaining lifetime. A null freshness makes the
            // comparison false, so this check does not trigger revalidation.
            if (requestHeaders.CacheControl.MinFresh != null &&
                Freshness(requestHeaders) <= requestHeaders.CacheControl.MinFresh.Value)
            {
                return CacheAction.ValidateCache;
            }

            if (requestHeaders.CacheControl.MaxStale)
            {
                // Max-stale without a limit accepts any staleness, and a fresh item is served
                // regardless of the limit.
                if (!stale || requestHeaders.CacheControl.MaxStaleLimit == null)
                {
                    return CacheAction.ServeFromCache;
                }

                // For a stale item, Duration() turns the negative freshness into how long it has
                // been stale. Freshness -20 s with a 30 s limit serves from cache, while -40 s
                // revalidates.
                return Freshness(requestHeaders)?.Duration() < requestHeaders.CacheControl.MaxStaleLimit.Value
                    ? CacheAction.ServeFromCache
                    : CacheAction.ValidateCache;
            }

            return stale
                ? CacheAction.ValidateCache
                : CacheAction.ServeFromCache;
        }
    }
}
