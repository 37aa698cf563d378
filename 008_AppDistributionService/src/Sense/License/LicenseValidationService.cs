/*
 * Checks the license through the hybrid deployment client and caches the outcome in a shared
 * memory cache for one minute, so Validate calls within that window reuse the cached result
 * instead of calling the client again. Validate is the only real check here; Evaluate and Filter
 * let every entity through. A license the client rejects comes back as a failed ValidationResult,
 * while an exception from the client is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppDistributionService.Deployments;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Caching;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Validation;

namespace AppDistributionService.Sense.License
{
    public class LicenseValidationService : IValidationService
    {
        /// <summary>
        /// Absolute lifetime of a cached result, whether it succeeded or failed.
        /// </summary>
        private readonly TimeSpan _refreshPeriod = TimeSpan.FromMinutes(1);

        private readonly IHybridDeploymentRestClient _hdsClient;
        private readonly MemorySharedCache _memoryCache;
        private readonly ILogger<LicenseValidationService> _logger;

        public LicenseValidationService(IHybridDeploymentRestClient hdsClient, IMemoryCache memoryCache,
            ILoggerFactory loggerFactory)
        {
            if(loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            if (memoryCache == null)
            {
                throw new ArgumentNullException(nameof(memoryCache));
            }

            _hdsClient = hdsClient ?? throw new ArgumentNullException(nameof(hdsClient));
            // Wraps the injected cache; the wrapper gets its own logger from the same factory.
            _memoryCache = new MemorySharedCache(memoryCache, loggerFactory.CreateLogger<MemorySharedCache>());
            _logger = loggerFactory.CreateLogger<LicenseValidationService>();
        }

        public async Task<ValidationResult> Validate()
        {
            // The cache key is this service instance, so each instance caches separately; the
            // factory runs when no live entry exists.
            var result = await _memoryCache.GetOrCreateConcurrent(this, async entry =>
            {
                _logger.LogDebug("Refreshing the license validation result");
                entry.AbsoluteExpirationRelativeToNow = _refreshPeriod;
                return await CheckLicense();
            });

            // Both branches return the same result; the branch only chooses the debug message,
            // logging the failure text when validation failed.
            if (!result.Succeeded)
            {
                _logger.LogDebug(result.Failure);
                return result;
            }

            _logger.LogDebug("License validation successful");
            return result;
        }

        /// <summary>
        /// Accepts every entity without inspecting it; the license gate is Validate alone.
        /// </summary>
        public Task<bool> Evaluate<T>(T entity)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Hands back the same sequence object unchanged, with nothing removed.
        /// </summary>
        public Task<IEnumerable<T>> Filter<T>(IEnumerable<T> entities)
        {
            return Task.FromResult(entities);
        }

        private async Task<ValidationResult> CheckLicense()
        {
            try 
            {
                // True from the client maps to success, false to a failed result with a fixed
                // message.
                return await _hdsClient.CheckLicense() ? ValidationResult.Success() :
                    ValidationResult.Failed("License validation unsuccessful");
            }
            catch (Exception ex)
            {
                // Only the message is logged; the exception is rethrown with its stack intact, so
                // Validate's caller receives it.
                _logger.LogError("Error when validating a license: {message}", ex.Message);
                throw;
            }
        }
    }
}
