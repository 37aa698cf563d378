using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.Caching
{
    /// <summary>
    /// A view on a shared IMemoryCache in which concurrent callers asking for the same missing key
    /// run the factory once; Reset removes every entry this view created.
    /// </summary>
    public class MemorySharedCache : IDisposable
    {
        private readonly IMemoryCache _cache;
        private readonly ILogger<MemorySharedCache> _logger;
        private readonly ConcurrentDictionary<object, SemaphoreSlim> _locks = new ConcurrentDictionary<object, SemaphoreSlim>();

        public MemorySharedCache(IMemoryCache cache, ILogger<MemorySharedCache> logger)
        {
            _cache = cache;
            _logger = logger;
        }

        /// <summary>
        /// continueOnCapturedContext is passed to ConfigureAwait of the waits inside.
        /// </summary>
        public async Task<T> GetOrCreateConcurrent<T>(object key, Func<ICacheEntry, Task<T>> factory, bool continueOnCapturedContext = true)
        {
            if (_cache.TryGetValue(key, out T value))
            {
                return value;
            }

            var keyLock = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await keyLock.WaitAsync().ConfigureAwait(continueOnCapturedContext);
            try
            {
                if (_cache.TryGetValue(key, out value))
                {
                    return value;
                }

                _logger.LogTrace("Creating cache entry for {key}.", key);
                using (var entry = _cache.CreateEntry(key))
                {
                    value = await factory(entry).ConfigureAwait(continueOnCapturedContext);
                    entry.Value = value;
                }

                return value;
            }
            finally
            {
                keyLock.Release();
            }
        }

        public void Reset()
        {
            foreach (var key in _locks.Keys)
            {
                _cache.Remove(key);
            }

            _logger.LogDebug("Cache entries removed.");
        }

        /// <summary>
        /// Removes this view's entries from the shared cache.
        /// </summary>
        public void Dispose()
        {
            Reset();
            foreach (var keyLock in _locks.Values)
            {
                keyLock.Dispose();
            }
            _locks.Clear();
        }
    }
}
