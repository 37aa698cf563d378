/*
 * Turns configuration objects into runtime helpers and checks them before use. CreateProvider
 * validates a certificate section, then builds a file-based certificate provider and attaches a
 * private key only when one is configured. The two CreateRetryPolicy overloads return a no-op
 * policy for a null section. Otherwise they build an exponential back-off policy whose callback
 * logs every retry, and the generic overload also awaits an extra action and forwards extra status
 * codes. Each Validate overload throws on a missing or out-of-range value and returns the same
 * instance so calls can be chained. The server check reaches the security check through its Tls
 * section, and the security check reaches the certificate check.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Garvovex.ServiceUtils.Http.Handlers;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.Persistence.Configuration;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Helper class to work with configuration files/options
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Creates certificate provider based on a certificate configuration data
        /// </summary>
        /// <param name="config">certificate configuration</param>
        /// <returns></returns>
        public static ICertificateProvider CreateProvider(this ICertificateConfiguration config)
        {
            // Validation runs before construction, so a null section or a blank Path throws here
            // and never reaches FileCertificateProvider.
            Validate(config);
            var provider = new FileCertificateProvider(config.Path, config.Password);

            // A null, empty or whitespace key path is skipped, and the provider then relies on
            // Path and Password alone.
            if (!string.IsNullOrWhiteSpace(config.PrivateKeyPath))
            {
                provider.SetPrivateKey(config.PrivateKeyPath);
            }

            return provider;
        }

        /// <summary>
        /// Creates connection retry policy based on configuration data
        /// </summary>
        /// <param name="config">retry policy configuration</param>
        /// <returns></returns>
        public static Policy<HttpResponseMessage> CreateRetryPolicy(this IRetryPolicyConfiguration config)
        {
            // A null section turns retrying off: the no-op policy runs the call once and passes
            // its result or exception through unchanged.
            if (config == null)
            {
                return Policy.NoOpAsync<HttpResponseMessage>();
            }

            var logger = LoggingProvider.CreateLogger<IRetryPolicyConfiguration>();
            // The callback logs the status code when a response exists, and the exception message
            // when the response is null.
            return ExponentialBackOffRetryPolicy.Create(config.MaxRetries, config.RetryTimeMs, (response, retryCount, maxRetries, exception) =>
                logger.LogInformation("Retry attempt: {retryCount}/{maxRetries}. Response: {result}.",
                    retryCount, maxRetries, response != null ? response.StatusCode.ToString() : exception.Message));
        }

        /// <summary>
        /// T1 is the retried result type and T2 the exception type, both IRetryable. The callback
        /// logs like the non-generic overload, then awaits additionalAction on each retry, and
        /// additionalCodes are handed to the policy unchanged.
        /// </summary>
        public static Policy<T1> CreateRetryPolicy<T1,T2>(this IRetryPolicyConfiguration config, Func<Task> additionalAction, params System.Net.HttpStatusCode[] additionalCodes)
            where T1 : IRetryable
            where T2 : Exception, IRetryable
        {
            if (config == null)
            {
                return Policy.NoOpAsync<T1>();
            }

            var logger = LoggingProvider.CreateLogger<IRetryPolicyConfiguration>();

            return ExponentialBackOffRetryPolicy.Create<T1, T2>(config.MaxRetries, config.RetryTimeMs, async (response, retryCount, maxRetries, exception) =>
            {
                logger.LogInformation("Retry attempt: {retryCount}/{maxRetries}. Response: {result}.",
                    retryCount, maxRetries, response != null ? response.StatusCode.ToString() : exception.Message);

                // additionalAction is optional; when it is null, each retry only logs.
                if (additionalAction != null)
                {
                    await additionalAction();
                }
            }, additionalCodes);
        }

        /// <summary>
        /// Only Path is required; Password and PrivateKeyPath may be empty here.
        /// </summary>
        public static ICertificateConfiguration Validate(this ICertificateConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (string.IsNullOrWhiteSpace(config.Path))
            {
                throw new ArgumentException("Path to certificate must be specified", nameof(config));
            }

            return config;
        }

        public static IServerConfiguration Validate(this IServerConfiguration config)
        {
            // Port must be positive, so 0 or -1 throws.
            if (config.Port <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(config), "Incorrect port number specified");
            }

            // The TLS section is optional; when it is absent, only the port is checked.
            config.Tls?.Validate();
            return config;
        }

        public static SecurityConfiguration Validate(this SecurityConfiguration config)
        {
            // The server certificate is required only when security is enabled, and
            // RootCertificate is never checked here.
            if (config.Enable)
            {
                if (config.ServerCertificate == null)
                {
                    throw new ArgumentException("Missing server certificate section in security configuration", nameof(config));
                }

                Validate(config.ServerCertificate);
            }

            return config;
        }

        public static PostgresConfiguration Validate(this PostgresConfiguration config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (string.IsNullOrWhiteSpace(config.Host))
            {
                throw new ArgumentException("Host must be specified", nameof(config));
            }

            // Port is nullable, and null <= 0 evaluates to false, so a missing port passes this
            // check; only 0 or a negative value throws.
            if (config.Port <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(config), "Incorrect port number specified");
            }

            if (string.IsNullOrWhiteSpace(config.Database))
            {
                throw new ArgumentException("Database name must be specified", nameof(config));
            }

            if (string.IsNullOrWhiteSpace(config.Username))
            {
                throw new ArgumentException("Username name must be specified", nameof(config));
            }

            // Password and the nested Security and retry sections are not checked.
            return config;
        }
    }
}
