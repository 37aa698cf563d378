/*
 * Answers CORS preflight (OPTIONS) requests on a client connection through chained asynchronous
 * callbacks. HandlePreflightRequest checks the verb. ReadStreamToEnd and DiscardBytes then drain
 * any request body chunk by chunk, and only after that does ValidateHeaders check the origin, the
 * requested method and the requested headers. A refused method or header list gets a 400 through
 * the responder; otherwise a 200 response with an empty body and access-control headers is written
 * straight to the client stream. Results travel back through the onComplete and onError callbacks
 * handed down each step.
 */
using Proxy.Communication.Http;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Exceptions;
using Proxy.Localization;
using System;
using System.Globalization;
using System.Linq;
using Garvovex.Sense.Communication.Communication.Header;

namespace Proxy.Communication
{
    public class CorsHandler : ICorsHandler
    {
        private readonly IConnectionDataValidator _connectionDataValidator;

        private readonly IHttpResponder _httpResponder;

        /// <summary>
        /// Used twice: to test the Access-Control-Request-Method value with a case-sensitive match,
        /// so "get" is refused, and, joined with ", ", as the Access-Control-Allow-Methods value.
        /// </summary>
        private static readonly string[] SupportedMethods = new[] { "GET", "POST", "PUT", "DELETE", "HEAD", "OPTIONS" };

        /// <summary>
        /// Upper bound for the discard buffer, so a large body is drained in pieces instead of
        /// being allocated whole.
        /// </summary>
        private const int ReadChunkSize = 81920;

        public CorsHandler(IHttpResponder httpResponder, IConnectionDataValidator originValidator)
        {
            _httpResponder = httpResponder ?? throw new ArgumentNullException(nameof(httpResponder));
            _connectionDataValidator = originValidator ?? throw new ArgumentNullException(nameof(originValidator));
        }

        public void HandlePreflightRequest(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            // Any other verb goes to onError as a 500 and is not answered here.
            if (connectionData.Request.Headers.Verb != "OPTIONS")
            {
                onError(new RequestHandlerException(() => QPS.proxy_communication_http_reason_phrase_500, 500));
                return;
            }

            // The body is drained before any response so its bytes don't stay in the stream, where
            // on a keep-alive connection they would be read as the start of the next request.
            ReadStreamToEnd(connectionData, () => ValidateHeaders(connectionData, onComplete, onError), onError);
        }

        private void ReadStreamToEnd(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            if (connectionData.Request.Headers.ContainsKey("Content-Length"))
            {
                // A value that isn't a plain integer makes long.Parse throw.
                long contentLength = long.Parse(connectionData.Request.Headers["Content-Length"], CultureInfo.InvariantCulture);
                // The buffer size is the body length capped at ReadChunkSize and floored at zero;
                // a negative length gives an empty buffer, and DiscardBytes then completes at
                // once.
                byte[] buffer = new byte[Math.Max(0, Math.Min(contentLength, ReadChunkSize))];
                DiscardBytes(connectionData, buffer, contentLength, onComplete, onError);
            }
            else
            {
                onComplete();
            }
        }

        /// <summary>
        /// Reads and throws away the remaining bytes, recursing from each read's completion
        /// callback until none are left. Example: Content-Length 200000 gives reads of 81920, 81920
        /// and 36160 bytes, then onComplete.
        /// </summary>
        private static void DiscardBytes(IConnectionData connectionData, byte[] buffer, long remaining, Action onComplete, Action<Exception> onError)
        {
            if (remaining <= 0)
            {
                onComplete();
                return;
            }

            int count = (int)Math.Min(buffer.Length, remaining);
            connectionData.ClientStream.ReadAll(buffer, 0, count,
                () => DiscardBytes(connectionData, buffer, remaining - count, onComplete, onError), onError);
        }

        private void ValidateHeaders(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            // Throws for a WebSocket or WEBDAV request whose origin is not allowed; for other
            // requests it returns without checking.
            _connectionDataValidator.CheckOrigin(connectionData);

            var method = GetRequestHeader(connectionData, "Access-Control-Request-Method");
            // A missing header yields an empty string, which is not in the list, so a preflight
            // without Access-Control-Request-Method gets a 400.
            if (!SupportedMethods.Contains(method))
            {
                _httpResponder.SendErrorResponse(connectionData, 400, () => QPS.proxy_communication_http_reason_phrase_400, onComplete, onError);
                return;
            }

            // This raw value is later echoed back unchanged as Access-Control-Allow-Headers.
            var headers = GetRequestHeader(connectionData, "Access-Control-Request-Headers");
            // Custom "X-" request headers are refused unless they begin with "X-Garvovex-". A missing
            // header splits to an empty list and passes.
            if (OptionsHasNonGarvovexExtendedHeaders(headers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(rh => rh.TrimStart())))
            {
                _httpResponder.SendErrorResponse(connectionData, 400, () => QPS.proxy_communication_http_reason_phrase_400, onComplete, onError);
                return;
            }

            var httpResponseHeaders = new HttpResponseHeaders
            {
                Code = 200.ToString(CultureInfo.InvariantCulture),
                Reason = "OK",
                ["Cache-Control"] = "no-store",
                ["Connection"] = "keep-alive",
                ["Content-Length"] = "0",
            };

            httpResponseHeaders.AddAccessControlAllowOriginHeader(connectionData, _connectionDataValidator);
            // The allow headers are added only when the request carried a non-blank raw origin.
            // Max-Age lets the browser cache this preflight result for 3600 seconds, and Vary
            // keeps caches from reusing it across origins or header lists.
            if (!string.IsNullOrWhiteSpace(connectionData.Request?.RawOrigin))
            {
                httpResponseHeaders["Access-Control-Allow-Headers"] = headers;
                httpResponseHeaders["Access-Control-Allow-Methods"] = string.Join(", ", SupportedMethods);
                httpResponseHeaders["Access-Control-Max-Age"] = "3600";
                httpResponseHeaders["Vary"] = "Origin, Access-Control-Request-Headers";
            }

            httpResponseHeaders.AddAdditionalHeaders(connectionData);
            // The response is written here directly rather than through the responder, so a
            // missing client stream has to be reported through onError.
            if (connectionData.ClientStream == null)
            {
                onError(new Exception("Client stream was <null>, so no response could be sent; it was probably disposed"));
            }
            else
            {
                httpResponseHeaders.WriteToStream(false, connectionData.ClientStream, onComplete, onError);
            }
        }

        private static bool OptionsHasNonGarvovexExtendedHeaders(System.Collections.Generic.IEnumerable<string> headerNames)
        {
            // The comparison ignores case, so "x-garvovex-foo" is accepted.
            return headerNames.Any(rh => rh.StartsWith("X-", StringComparison.OrdinalIgnoreCase) && !rh.StartsWith("X-Garvovex-", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns an empty string rather than null for a missing header, so the Split and Contains
        /// calls above need no null checks.
        /// </summary>
        private static string GetRequestHeader(IConnectionData connectionData, string header)
        {
            return connectionData.Request.Headers.ContainsKey(header) ? connectionData.Request.Headers[header] : string.Empty;
        }
    }
}
