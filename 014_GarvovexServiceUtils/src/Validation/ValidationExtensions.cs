using System;
using Microsoft.Extensions.DependencyInjection;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using Garvovex.ServiceUtils.Services;

namespace Garvovex.ServiceUtils.Validation
{
    public static class ValidationExtensions
    {
        /// <summary>
        /// The provider of a configured certificate, from the registered CertificatesProviderService
        /// when there is one; null when no certificate is configured.
        /// </summary>
        public static ICertificateProvider GetCertificateProvider(IServiceProvider serviceProvider, ICertificateConfiguration config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.Path))
            {
                return null;
            }

            var service = serviceProvider?.GetService<CertificatesProviderService>();
            return service != null ? service.GetProvider(config) : config.CreateProvider();
        }
    }
}
