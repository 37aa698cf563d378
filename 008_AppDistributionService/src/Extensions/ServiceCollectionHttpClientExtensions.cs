/*
 * Registers typed HTTP clients with the dependency injection container, each configured when the
 * factory builds a client or its primary handler. The Qrs and deployment clients share one shape:
 * base address, configured headers plus the XRF header, a timeout, a mutual TLS handler built from
 * certificate settings, and a retry policy from configuration. The Elastic client gets only
 * configured headers, a timeout and a TLS handler with no certificates, and no retry policy. The
 * Tus client uses no timeout, keeps connections open and decompresses gzip responses. Certificate
 * lookups run inside handler factories, so they happen when a handler is created, not at
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Garvovex.ServiceUtils.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;
using AppDistributionService.Sense;
using AppDistributionService.Elastic;
using AppDistributionService.Elastic.Tus;
using AppDistributionService.Deployments;
using Polly;
using static Garvovex.ServiceUtils.Validation.ValidationExtensions;
using Garvovex.ServiceUtils.Persistence.Configuration;

namespace AppDistributionService.Extensions
{
    public static partial class ServiceCollectionHttpClientExtensions
    {
        /// <summary>
        /// Garvovex Sense requires this header to hold the same value as the xrfkey query parameter on
        /// each request.
        /// </summary>
        private const string GARVOVEX_SENSE_XRF_HEADER = "X-Garvovex-XrfKey";
        private const string XRF_VALUE = "ichbineinberlinR";

        /// <summary>
        /// Added after config.Headers by the Qrs and deployment clients only; the Elastic and Tus
        /// clients never send the XRF header.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultHeaders = new Dictionary<string, string>
        {
            { GARVOVEX_SENSE_XRF_HEADER, XRF_VALUE },
        };

        /// <summary>
        /// Throws ArgumentNullException for a null argument; otherwise binds IQrsRestClient to
        /// QrsRestClient, so each resolution gets a client configured by the first lambda and sent
        /// through the pooled handler built by the second.
        /// </summary>
        public static IServiceCollection AddQrsHttpClient(this IServiceCollection services, IQrsConfiguration config)
        {
            if (services == null) { throw new ArgumentNullException(nameof(services)); }
            if (config == null) { throw new ArgumentNullException(nameof(config)); }

            services.AddHttpClient<IQrsRestClient, QrsRestClient>((client) =>
                    {
                        client.SetBaseAddress(config.Url);
                        client.SetDefaultHeaders();
                        client.AddHeaders(config.Headers);
                        client.AddHeaders(DefaultHeaders);
                        // HttpClient rejects a zero or negative timeout, so TimeOutInSeconds of 0
                        // throws when a client is built, not here; the timeout also spans every
                        // retry made by the policy handler below.
                        client.Timeout = TimeSpan.FromSeconds(config.TimeOutInSeconds);
                    })
                    .ConfigurePrimaryHttpMessageHandler((serviceProvider) =>
                    {
                        // Runs whenever the factory creates a new primary handler, so certificates
                        // are fetched from the provider at that point rather than once.
                        var certificateProvider = GetCertificateProvider(serviceProvider, config.ClientCertificate);
                        var serverCertificateValidator = CreateCertificateValidator(serviceProvider, config.RootCertificate);

                        var handler = new HttpClientHandler().ConfigureMutualTls(certificateProvider, serverCertificateValidator);
                        return handler;
                    })
                    .AddPolicyHandler(config.RetryPolicy.CreateRetryPolicy());

            return services;
        }

        /// <summary>
        /// Same setup as the Qrs client, driven by the hybrid deployment configuration and bound to
        /// HybridDeploymentRestClient.
        /// </summary>
        public static IServiceCollection AddDeploymentHttpClient(this IServiceCollection services, IHybridDeploymentConfiguration config)
        {
            if (services == null) { throw new ArgumentNullException(nameof(services)); }
            if (config == null) { throw new ArgumentNullException(nameof(config)); }

            services.AddHttpClient<IHybridDeploymentRestClient, HybridDeploymentRestClient>((client) =>
                    {
                        client.SetBaseAddress(config.Url);
                        client.SetDefaultHeaders();
                        client.AddHeaders(config.Headers);
                        client.AddHeaders(DefaultHeaders);
                        client.Timeout = TimeSpan.FromSeconds(config.TimeOutInSeconds);
                    })
                    .ConfigurePrimaryHttpMessageHandler((serviceProvider) =>
                    {
                        var certificateProvider = GetCertificateProvider(serviceProvider, config.ClientCertificate);
                        var serverCertificateValidator = CreateCertificateValidator(serviceProvider, config.RootCertificate);

                        var handler = new HttpClientHandler().ConfigureMutualTls(certificateProvider, serverCertificateValidator);
                        return handler;
                    })
                    .AddPolicyHandler(config.RetryPolicy.CreateRetryPolicy());


            return services;
        }

        public static IServiceCollection AddElasticHttpClient(this IServiceCollection services, IElasticConfiguration config)
        {
            if (services == null) { throw new ArgumentNullException(nameof(services)); }
            if (config == null) { throw new ArgumentNullException(nameof(config)); }

            // No base address or default headers are set here, so requests need absolute URLs or
            // headers from config.Headers.
            services.AddHttpClient<IElasticRestClient, ElasticRestClient>((client) =>
            {
                client.AddHeaders(config.Headers);
                client.Timeout = TimeSpan.FromSeconds(config.TimeOutInSeconds);
            })
            .ConfigurePrimaryHttpMessageHandler((serviceProvider) =>
            {
                // Both arguments to ConfigureMutualTls are null, so no client certificate and no
                // server validator reach the handler.
                ICertificateValidator validator = null;
                var handler = new HttpClientHandler().ConfigureMutualTls(null, validator);
                return handler;
            });

            return services;
        }

        /// <summary>
        /// Configures the upload client for long transfers and sets no TLS certificates and no
        /// retry policy.
        /// </summary>
        public static IServiceCollection AddTusHttpClient(this IServiceCollection services)
        {
            if (services == null) { throw new ArgumentNullException(nameof(services)); }

            services.AddHttpClient<ITusHttpClient, TusHttpClient>((client) =>
                    {
                        // An infinite timeout keeps large uploads from being cut off by
                        // HttpClient; only cancellation tokens passed by callers can end a
                        // request.
                        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                        client.DefaultRequestHeaders.ConnectionClose = false;
                        // Disabling Expect: 100-continue sends request bodies at once instead of
                        // waiting for the server's interim reply.
                        client.DefaultRequestHeaders.ExpectContinue = false;
                    })
                    .ConfigurePrimaryHttpMessageHandler(_ =>
                    {
                        var handler = new HttpClientHandler
                        {
                            AutomaticDecompression = DecompressionMethods.GZip
                        };
                        return handler;
                    });
            return services;
        }

        /// <summary>
        /// Returns a PinnedCertificateValidator around the root certificate provider, or null when
        /// no provider comes back for the root certificate settings.
        /// </summary>
        private static ICertificateValidator CreateCertificateValidator(System.IServiceProvider serviceProvider, ICertificateConfiguration rootCertificateConfig)
        {
            var rootCertificateProvider = GetCertificateProvider(serviceProvider, rootCertificateConfig);
            return rootCertificateProvider != null ? new PinnedCertificateValidator(rootCertificateProvider) : null;
        }
    }
}
