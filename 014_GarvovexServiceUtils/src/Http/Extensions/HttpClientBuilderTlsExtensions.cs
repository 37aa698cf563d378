/*
 * Configures HttpClientHandler instances for TLS 1.2 with automatic gzip/deflate decompression.
 * For mutual TLS it can also add a client certificate and a custom server certificate check. The
 * builder methods only register ConfigureTls or ConfigureMutualTls as handler configurators, so
 * the work happens when HttpClientBuilder.Build creates its handler.
 */
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Http.Extensions
{
    public static class HttpClientBuilderTlsExtensions
    {
        public static HttpClientBuilder UseTls(this HttpClientBuilder builder)
        {
            builder.AddHandlerConfigurator(ConfigureTls);
            return builder;
        }

        public static HttpClientBuilder UseMutualTls(this HttpClientBuilder builder, ICertificateProvider certificateProvider, ICertificateValidator serverCertificateValidator)
        {
            builder.AddHandlerConfigurator(handler => ConfigureMutualTls(handler, certificateProvider, serverCertificateValidator));

            return builder;
        }

        public static HttpClientHandler ConfigureMutualTls(this HttpClientHandler handler, ICertificateProvider certificateProvider, ICertificateValidator serverCertificateValidator)
        {
            if (certificateProvider != null)
            {
                // Manual mode makes the handler send the certificate added here; the provider is
                // asked for it once, when the handler is configured, not per request.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(certificateProvider.GetCertificate(string.Empty));
            }

            if (serverCertificateValidator != null)
            {
                // The validator's boolean result decides whether the server certificate is
                // accepted; without a validator the handler's default validation stays in place.
                handler.ServerCertificateCustomValidationCallback =
                    (message, cert, chain, errors) =>
                        serverCertificateValidator.Validate(message, cert, new X509ChainWrapper(chain), errors);
            }

            // Ends with the plain TLS settings so both configuration paths share them.
            return ConfigureTls(handler);
        }

        public static HttpClientHandler ConfigureTls(this HttpClientHandler handler)
        {
            handler.SslProtocols = SslProtocols.Tls12;
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            return handler;
        }
    }
}
