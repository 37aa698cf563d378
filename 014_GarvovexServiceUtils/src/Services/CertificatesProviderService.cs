using System;
using System.Collections.Concurrent;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Services
{
    /// <summary>
    /// Loads each configured certificate file once and hands out the same provider afterwards.
    /// </summary>
    public class CertificatesProviderService
    {
        private readonly ConcurrentDictionary<string, ICertificateProvider> _providers =
            new ConcurrentDictionary<string, ICertificateProvider>(StringComparer.Ordinal);

        /// <summary>
        /// Returns null when no certificate is configured (no configuration or a blank path).
        /// </summary>
        public ICertificateProvider GetProvider(ICertificateConfiguration config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.Path))
            {
                return null;
            }

            var key = $"{config.Path}|{config.PrivateKeyPath}";
            return _providers.GetOrAdd(key, _ => config.CreateProvider());
        }
    }
}
