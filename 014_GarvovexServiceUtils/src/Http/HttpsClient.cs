/*
 * Obsolete HttpClient subclass whose factory method builds a REST client in one call. A
 * HeadersHandler sets up TLS 1.2, decompression, an optional client certificate, a server
 * certificate check and cookies, and a RetryHandler wraps it. The factory also sets the base
 * address, JSON/gzip/en-US default headers, extra headers and the timeout. The dictionary handed
 * to the header provider is exposed as Context, so callers can change what later requests send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Polly;
using Polly.Retry;
using Garvovex.ServiceUtils.Http.Handlers;
using Garvovex.ServiceUtils.Http.Extensions;
using Garvovex.ServiceUtils.Security.Certificates;

namespace Garvovex.ServiceUtils.Http
{
    [Obsolete("Use HttpClientBuilder instead")]
    public class HttpsClient : HttpClient
    {
        public const string ApplicationJson = "application/json";

        private static readonly MediaTypeWithQualityHeaderValue ApplicationJsonHeader =
            new MediaTypeWithQualityHeaderValue(ApplicationJson);

        private static readonly StringWithQualityHeaderValue GzipHeader =
            new StringWithQualityHeaderValue("gzip");

        private static readonly StringWithQualityHeaderValue DefaultLanguageHeader =
            new StringWithQualityHeaderValue("en-US");

        public HttpsClient(HttpMessageHandler handler) : base(handler)
        {
        }

        public IDictionary<string, string> Context { get; private set; }

        /// <summary>
        /// Shorter overload with no server certificate validator, no cookies and the default
        /// timeout.
        /// </summary>
        public static HttpsClient CreateRestClient(string url,
            Func<string, X509Certificate> certificateProvider,
            Func<IReadOnlyDictionary<string, string>, Dictionary<string, string>> headerProvider,
            IDictionary<string, string> headers,
            Policy<HttpResponseMessage> retryPolicy = null)
        {
            return CreateRestClient(url, certificateProvider, null, headerProvider, headers, null, retryPolicy);
        }

        public static HttpsClient CreateRestClient(string url,
            Func<string, X509Certificate> certificateProvider,
            ICertificateValidator serverCertificateValidator,
            Func<IReadOnlyDictionary<string, string>, Dictionary<string, string>> headerProvider,
            IDictionary<string, string> headers,
            IEnumerable<Cookie> cookies,
            Policy<HttpResponseMessage> retryPolicy = null,
            TimeSpan? timeout = null)
        {
            // Starts empty; the same instance becomes both the handler's context and the client's
            // Context.
            var context = new Dictionary<string, string>();

            var handler = new HeadersHandler(context)
            {
                SslProtocols = SslProtocols.Tls12,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                HeaderProvider = headerProvider
            };

            if (certificateProvider != null)
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                // The certificate provider is called once, with the base URL, when the client is
                // created.
                handler.ClientCertificates.Add(certificateProvider.Invoke(url));
            }

            if (serverCertificateValidator != null)
            {
                handler.ServerCertificateCustomValidationCallback =
                    (message, cert, chain, errors) =>
                        serverCertificateValidator.Validate(message, cert, new X509ChainWrapper(chain), errors);
            }

            // Cookies are scoped to the base URL; null or empty cookies leave the handler's cookie
            // settings unchanged.
            handler.AddCookies(cookies?.ToArray(), url);

            var policy = retryPolicy ?? Policy.NoOpAsync<HttpResponseMessage>();
            // RetryHandler sits outside HeadersHandler, so HeaderProvider runs again on every
            // retry attempt; a null policy gives a single attempt.
            var policyHandler = new RetryHandler(policy) { InnerHandler = handler };

            // The trailing slash keeps relative request paths under the base path, for example
            // /api/ plus items gives /api/items.
            var httpClient = new HttpsClient(policyHandler)
            {
                BaseAddress = new UriBuilder(url + (url.EndsWith("/") ? string.Empty : "/")).Uri,
                DefaultRequestHeaders =
                {
                    Accept = { ApplicationJsonHeader },
                    AcceptEncoding = { GzipHeader },
                    AcceptLanguage = { DefaultLanguageHeader }
                },
                Context = context
            };

            if (headers != null)
            {
                // Added with Add, so a name already among the defaults, such as Accept, gets an
                // extra value rather than being replaced.
                foreach (var key in headers.Keys)
                {
                    httpClient.DefaultRequestHeaders.Add(key, headers[key]);
                }
            }

            // Without a timeout the HttpClient default stays in effect.
            if (timeout != null)
            {
                httpClient.Timeout = timeout.Value;
            }

            return httpClient;
        }
    }
}
