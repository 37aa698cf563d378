/*
 * Keeps one in-memory HTTP response per request path for the whole process. ShouldBeCached decides
 * whether a response may be kept, based on the verb, Cache-Control, status code, Authorization and
 * Vary. Store takes the bytes captured by an ICacheWrapperAsyncStream and records them, while
 * Retrieve asks the stored item how a new request should be handled. Store keeps a running byte
 * total under a shared lock; when the total passes the limit, it fires a trigger whose registered
 * Cleanup evicts paths in first-stored order. QPSMain.NoCache turns off all three public
 * operations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Proxy.Core;
using Proxy.Core.Connection;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Triggers;
using Garvovex.Sense.Communication.Communication.Header;

namespace Proxy.Communication.Cache
{
    [IoCSingleton]
    internal class HttpContentCache : IHttpContentCache
    {
        /// <summary>
        /// This is 512 MiB, or 536,870,912 bytes, used when no non-negative limit is passed or
        /// configured.
        /// </summary>
        private const long MaximumCacheSizeDefault = 512 * 1024 * 1024;
        /// <summary>
        /// This lock makes Store and Cleanup run one at a time, so the size total, the cleaning
        /// flag and the queue stay consistent. Retrieve reads without it and relies on
        /// ConcurrentDictionary.
        /// </summary>
        private static readonly object _lockObject = new object();

        private readonly ConcurrentDictionary<string, CachedHttpItem> _cache = new ConcurrentDictionary<string, CachedHttpItem>();
        private readonly long _cacheCleanupSizeInBytes;
        /// <summary>
        /// A key is enqueued only when it is first added, so overwriting an entry keeps its
        /// original eviction position.
        /// </summary>
        private readonly ConcurrentQueue<string> _cleanUpQueue = new ConcurrentQueue<string>();
        private long _cacheSize;

        private readonly IAsyncTrigger _cleanupTrigger;
        /// <summary>
        /// Store sets this when it fires the trigger, and Cleanup clears it, so at most one cleanup
        /// is requested at a time.
        /// </summary>
        private bool _isCleaning;
        private readonly long _maxCacheSizeInBytes = -1;

        private static readonly List<string> _cacheableStatusCodes = new List<string>
        {
            "200",
            "203",
            "300",
            "301",
            "410"
        };

        public HttpContentCache(IAsyncTrigger cleanupTrigger, long maxCacheSize = -1)
        {
            _cleanupTrigger = cleanupTrigger;
            _cleanupTrigger.RegisterAction(Cleanup);

            // A value of -1 means "read the config". A missing or unparsable setting leaves -1,
            // which the default replaces below.
            if (maxCacheSize == -1)
            {
                try
                {
                    var configMaxCacheSizeString = ConfigurationManager.AppSettings["staticContentCacheMaxSizeInBytes"] ?? "-1";
                    _maxCacheSizeInBytes = long.Parse(configMaxCacheSizeString, CultureInfo.InvariantCulture);
                }
                catch
                {
                    // ignored
                }
            }
            else
            {
                _maxCacheSizeInBytes = maxCacheSize;
            }

            _maxCacheSizeInBytes = _maxCacheSizeInBytes < 0 ? MaximumCacheSizeDefault : _maxCacheSizeInBytes;
            // The cleanup margin is a tenth of the limit; for the default, 536,870,912 / 10 gives
            // 53,687,091 bytes with integer division.
            _cacheCleanupSizeInBytes = _maxCacheSizeInBytes/10;
        }

        public void Store(IConnectionData connectionData, ICacheWrapperAsyncStream cacheStream,
            IHttpResponseHeaders responseHeaders)
        {
            if (QPSMain.NoCache)
            {
                return;
            }

            var contentBytes = cacheStream.GetContent();
            if (contentBytes == null) return;

            var responseDate = responseHeaders.Date;
            // Set Date of response if not set
            if (responseDate == null)
            {
                // The date is stamped in RFC 1123 form, so the headers handed to CachedHttpItem
                // always carry a Date.
                responseHeaders["Date"] = DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);
            }

            var cachedHttpItem = new CachedHttpItem(contentBytes, responseHeaders, null);

            lock (_lockObject)
            {
                if (!_cache.TryGetValue(connectionData.Request.Headers.Path, out var existingCachedItem))
                {
                    _cache[connectionData.Request.Headers.Path] = cachedHttpItem;
                    _cacheSize           += contentBytes.Length;

                    _cleanUpQueue.Enqueue(connectionData.Request.Headers.Path);
                }
                else
                {
                    _cache[connectionData.Request.Headers.Path] = cachedHttpItem;
                    // A replaced entry changes the total by the difference: 1,000 bytes replaced
                    // by 1,500 bytes adds 500.
                    _cacheSize                                  += contentBytes.Length - existingCachedItem.Content.Length;
                }

                // The trigger fires only when the total is over the limit and no cleanup is
                // pending; Stores made while cleaning just add to the total.
                if (_cacheSize <= _maxCacheSizeInBytes || _isCleaning) return;

                _isCleaning = true;
                _cleanupTrigger.Trig();
            }
        }
        
        public CachedHttpItem Retrieve(IConnectionData connectionData)
        {
            if (QPSMain.NoCache)
            {
                return null;
            }

            if (!_cache.TryGetValue(connectionData.Request.Headers.Path, out CachedHttpItem cachedHttpItem))
                return null;

            switch (cachedHttpItem.ValidateCacheItem(connectionData.Request.Headers))
            {
                case CacheAction.ValidateCache:
                    // The request is flagged for revalidation with the server, and null is
                    // returned just as for a miss.
                    connectionData.Target.Validate = true;
                    return null;
                case CacheAction.ServeFromCache:
                    return cachedHttpItem;
                case CacheAction.FetchFromServer:
                default:
                    return null;
            }
        }

        public bool ShouldBeCached(IConnectionData connectionData, IHttpResponseHeaders responseHeaders)
        {
            if (QPSMain.NoCache)
            {
                return false;
            }

            //Verify that request is cacheable
            if (connectionData.Request.Headers.Verb != "GET" && connectionData.Request.Headers.Verb != "HEAD")
            {
                return false;
            }

            // Don't store request if Cache-Control is set to no-store
            if (connectionData.Request.Headers.CacheControl != null &&
                connectionData.Request.Headers.CacheControl.NoStore)
            {
                return false;
            }

            // Don't store response if Cache-Control is set to private or no-store
            if (responseHeaders.CacheControl != null)
            {
                if (responseHeaders.CacheControl.Private || responseHeaders.CacheControl.NoStore)
                {
                    return false;
                }
            }

            // Don't store response if the status code indicates it is not to be cached.
            if (!_cacheableStatusCodes.Contains(responseHeaders.Code))
            {
                return false;
            }

            // Check if the request is a personal resource, this can be detected by Authorization header
            // If Cache-Control directive is public we can cache
            if (connectionData.Request.Headers.ContainsKey("Authorization"))
            {
                // A request with Authorization is cacheable only when the response explicitly says
                // public.
                return responseHeaders.CacheControl != null && responseHeaders.CacheControl.Public;
            }

            // Check if the response need to match the request headers specified
            // If the response is to be varied e.g. different content encoding, don't cache
            // Proxy uses the path as key for storing and retrieving from the cache
            if (responseHeaders.ContainsKey("Vary"))
            {                
                return false;
            }

            return true;
        }

        private void Cleanup()
        {
            lock (_lockObject)
            {
                try
                {
                    long spaceToCollect = 0;
                    // Cleanup frees down to the limit minus the margin. With a limit of 1,000, a
                    // margin of 100 and a total of 1,150, it must free 250 bytes, so the oldest
                    // paths are removed until at least 250 bytes are gone or the queue is empty.
                    var spaceToFree = (_cacheSize - _maxCacheSizeInBytes) + _cacheCleanupSizeInBytes;

                    while (spaceToCollect < spaceToFree)
                    {
                        if (!_cleanUpQueue.TryDequeue(out var key)) break;
                        // A key whose entry is already gone is skipped and adds nothing to the
                        // collected total.
                        if (!_cache.TryRemove(key, out var resource)) continue;

                        spaceToCollect += resource.Content.Length;
                    }

                    // The total is recomputed from the remaining entries instead of being
                    // decremented, so afterwards it matches what the dictionary actually holds.
                    _cacheSize = _cache.Sum(cachedHttpItem => (long)cachedHttpItem.Value.Content.Length);
                }
                catch
                {
                    // ignored - silently fail
                }
                finally
                {
                    // The flag is cleared in finally so that a failed cleanup does not block later
                    // triggers.
                    _isCleaning = false;
                }
            }
        }
    }
}
