/*
 * Decorates another token provider with a per-deployment in-memory cache. A cache miss asks the
 * inner provider and keeps the token only for the lifetime the token reports. Reset empties the
 * cache. After Dispose, every public call throws ObjectDisposedException.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Caching;

namespace AppDistributionService.Deployments.OAuth
{
    public class CachingAuthenticationTokenProvider : IAuthenticationTokenProvider, IDisposable
    {
        private readonly ILogger _logger;
        private readonly MemorySharedCache _memoryCache;
        private readonly IAuthenticationTokenProvider _tokenProvider;

        private bool _disposed;

        public CachingAuthenticationTokenProvider(IAuthenticationTokenProvider tokenProvider, IMemoryCache memoryCache, ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            if (memoryCache == null)
            {
                throw new ArgumentNullException(nameof(memoryCache));
            }

            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));

            _logger = loggerFactory.CreateLogger<CachingAuthenticationTokenProvider>();
            // The shared-cache wrapper is created and owned here and is released in Dispose.
            _memoryCache = new MemorySharedCache(memoryCache, loggerFactory.CreateLogger<MemorySharedCache>());
        }

        public async Task<DeploymentAuthenticationToken> GetToken(string deploymentId)
        {
            // Checked before argument validation, so a disposed instance always reports disposal
            // first.
            ThrowIfDisposed();

            if (string.IsNullOrWhiteSpace(deploymentId))
            {
                throw new ArgumentException($"Parameter cannot be null or whitespace", nameof(deploymentId));
            }

            // deploymentId is the cache key, so each deployment has at most one cached token.
            _logger.LogTrace($"Getting deploymentId {deploymentId} authentication token from the cache.");

            var result = await _memoryCache.GetOrCreateConcurrent(deploymentId, async entry =>
            {
                _logger.LogTrace($"No token found in the cache for the deploymentId {deploymentId}. Retrieving new token.");

                var token = await _tokenProvider.GetToken(deploymentId);
                // The entry lives exactly as long as the token says. For example, ExpiresIn 3600
                // expires it one hour after it is fetched.
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(token.ExpiresIn);

                return token;
            }, false);

            return result;
        }

        public void Reset()
        {
            ThrowIfDisposed();

            _logger.LogDebug("Cache reset triggered. Cleaning authentication tokens cache.");

            _memoryCache.Reset();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _memoryCache?.Dispose();

            // A second Dispose returns at the flag check above.
            _disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                // Uses the runtime type name, so a subclass reports its own name.
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
