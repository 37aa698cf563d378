using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Proxy.Communication.Cache;
using Proxy.Communication.Http;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Exceptions;
using Proxy.Ioc;
using Proxy.Localization;
using Proxy.SessionEstablishment.Parsing;
using Proxy.Util;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.Communication.HttpChannel {
    public class HttpChannelHandler : IHttpChannelHandler {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        // ReSharper disable once InconsistentNaming
        private static readonly byte[] _twoLineFeeds = new byte[4] { 13, 10, 13, 10 };
        private readonly IQSLog _auditLog;
        private readonly IHttpHeaderParser _headerParser;
        private readonly IScopedFactory _scopedFactory;
        private readonly IHttpContentCache _staticContentCache;
        private readonly IConnectionDataValidator _connectionDataValidator;
        private readonly List<string> _blacklistedProxyHeaders = new List<string> { "X-Garvovex-Trace", "X-Garvovex-Security", "X-Garvovex-ProxyId", "X-Garvovex-ProxySession", "X-Garvovex-Capabilities", "X-Garvovex-App", "X-Garvovex-User" };

        public HttpChannelHandler(IQSLogManager logManager, IHttpHeaderParser headerParser, IHttpContentCache staticContentCache, IScopedFactory scopedFactory, IConnectionDataValidator connectionDataValidator) {
            if (logManager == null) throw new ArgumentNullException(nameof(logManager));
            _headerParser = headerParser ?? throw new ArgumentNullException(nameof(headerParser));
            _staticContentCache = staticContentCache ?? throw new ArgumentNullException(nameof(staticContentCache));
            _scopedFactory = scopedFactory ?? throw new ArgumentNullException(nameof(scopedFactory));
            _auditLog = logManager.GetLogger(Facility.Default, _declaringType);
            _connectionDataValidator = connectionDataValidator ?? throw new ArgumentNullException(nameof(connectionDataValidator));
        }

        /// <summary>
        /// Forwards the request to the engine and sends the response back
        /// to the browser. Will however serve the request from cache if
        /// it is part of the cache instead of connecting to the engine.
        /// </summary>
        /// <param name="connectionData">Object which holds information about the intercepted request between browser and engine.</param>
        /// <param name="onComplete">Callback to call when the request have been forwarded to the engine
        /// and the response from engine has been sent to the browser.</param>
        /// <param name="onError">Callback to call on on error encountered while forwarding request and waiting for response or 
        /// while sending response to the browser.</param>
        public void ForwardRequestReturnResponse(IConnectionData connectionData, Action onComplete, Action<Exception> onError) {
            // On a cache hit the engine is never contacted, and onComplete fires once the cached
            // body has been flushed to the client.
            var cachedHttpItem = _staticContentCache.Retrieve(connectionData);

            if (cachedHttpItem == null) {
                ForwardRequestReturnResponse(connectionData, onComplete, onError, true);
                return;
            }

            var clientStream = connectionData.ClientStream;
            _auditLog.Debug(
                new AuditLogData(connectionData),
                Format.AsInvariant($"Serving request to {clientStream.RemoteUri} from proxy cache, stream {clientStream.LocalEndPoint} <-> {clientStream.RemoteEndPoint}, first line is {connectionData.Request.Headers.FirstLine}")
            );

            var responseHeaders = cachedHttpItem.ResponseHeaders.GetCopy();
            // The cached headers are copied first so that the Age and per-connection headers are
            // never written back into the shared cache entry.
            responseHeaders.AddAgeHeader(cachedHttpItem);
            responseHeaders.SetOrdinaryResponseHeaders(connectionData, _connectionDataValidator);

            var content = cachedHttpItem.Content;

            responseHeaders.WriteToStream(false, clientStream, () => clientStream.Write(content, 0, content.Length, () => {
                clientStream.Flush();
                onComplete.Invoke();
            }, onError), onError);
        }

        /// <summary>
        /// Forwards the request to the engine and sends the response back
        /// to the browser.
        /// </summary>
        /// <param name="connectionData">Object which holds information about the intercepted request between browser and engine.</param>
        /// <param name="onComplete">Callback to call when the request have been forwarded to the engine
        /// and the response from engine has been sent to the browser.</param>
        /// <param name="onError">Callback to call on on error encountered while forwarding request and waiting for response or 
        /// while sending response to the browser.</param>
        public void ForwardRequest(IConnectionData connectionData, Action onComplete, Action<Exception> onError) {
            var targetStream = connectionData.TargetStream;
            _auditLog.Debug(
                new AuditLogData(connectionData),
                Format.AsInvariant($"Forwarding request to {targetStream.RemoteUri}, stream {targetStream.LocalEndPoint} <-> {targetStream.RemoteEndPoint}, first line is {connectionData.Request.Headers.FirstLine}")
            );

            // The matching keys are copied with ToList before any removal, because removing from
            // the header collection while enumerating its live key view would invalidate the
            // enumeration. Comparison ignores case, so "x-garvovex-user" is stripped the same as
            // "X-Garvovex-User".
            foreach (var receivedHeader in connectionData.Request.Headers.HeaderKeys.Where(receivedHeader => _blacklistedProxyHeaders.Any(header => header.Equals(receivedHeader, StringComparison.OrdinalIgnoreCase))).ToList()) {
                connectionData.Request.Headers.Remove(receivedHeader);
                _auditLog.Debug(new AuditLogData(connectionData), Format.AsInvariant($"Prohibited use of headers detected, \"{receivedHeader}\" has been purged from the request"));
            }

            // Injection runs after the purge, so headers the proxy adds itself survive even when
            // their names are on the prohibited list.
            foreach (var tuple in connectionData.InjectHeaders) {
                connectionData.Request.Headers[tuple.Key] = tuple.Value;
            }

            connectionData.Request.Headers.WriteToStream(connectionData.ResponseSetCookie != null, targetStream, () => {
                var expectHeader = connectionData.Request.Headers.ContainsKeyWithValue("Expect", "100-continue");
                // With "Expect: 100-continue" the body is held back until the engine answers. A
                // 100 lets the body follow; any other status is relayed to the browser and treated
                // as the final response, and the body is never sent.
                if (expectHeader) {
                    //The caller said that it would like to expect a 100, to see if the server would like to handle it,
                    // if not process this Expect header, do not continue as if we expect a 100
                    _headerParser.ParseResponseHeaders(
                        targetStream,
                        continueResponse => {
                            if (continueResponse.Code != "100") {
                                // The client may still send the body, so the connection ends
                                // after this final response.
                                connectionData.State = ConnectionState.Closed;
                                ForwardResponseHeaders(connectionData, targetStream, continueResponse, onComplete, onError);
                                return;
                            }
                            continueResponse.WriteToStream(false, connectionData.ClientStream, () => {
                                if (continueResponse.Code == "100") {
                                    ContinueWithRequest();
                                    return;
                                }
                                OnFullRequestForwarded(connectionData, targetStream, onComplete, onError);
                            }, onError);
                        },
                        onError
                    );
                }
                else {
                    ContinueWithRequest();
                }
            }, onError);

            void ContinueWithRequest() {
                Action<long> updateSessionActivity = bytesTransferred => UpdateSessionActivityTimestamp(connectionData);

                if (connectionData.Request.Headers.ContainsKey("Content-Length")) {
                    // The body is copied as exactly Content-Length bytes, and session activity is
                    // refreshed as bytes move, so long uploads keep the session alive. A value
                    // that is not a whole number makes long.Parse throw.
                    connectionData.ClientStream.TransferTo(targetStream, long.Parse(connectionData.Request.Headers["Content-Length"], NumberFormatInfo.InvariantInfo), () => OnFullRequestForwarded(connectionData, targetStream, onComplete, onError), onError, updateSessionActivity);
                }
                else if (connectionData.Request.Headers.ContainsKeyWithValue("Transfer-Encoding", "chunked")) { // Also works with request content encoding pipeline: "gzip, chunked"
                    TransferContentChunked(connectionData.ClientStream, targetStream, () => OnFullRequestForwarded(connectionData, targetStream, onComplete, onError), onError, connectionData);
                }
                else {
                    OnFullRequestForwarded(connectionData, targetStream, onComplete, onError);
                }
            }
        }

        private static void UpdateSessionActivityTimestamp(IConnectionData connectionData) {
            var sessionId = connectionData.Session?.SessionId;
            // Requests without a session have no activity to refresh.
            if (sessionId == null) {
                return;
            }
            var session = connectionData.VirtualProxy.SessionClient.GetMetaSession(sessionId);
            session?.UpdateLastActivity();
        }

        /// <summary>
        /// Forwards the request to the engine and sends the response back
        /// to the browser.
        /// </summary>
        /// <param name="connectionData">Object which holds information about the intercepted request between browser and engine.</param>
        /// <param name="onComplete">Callback to call when the request have been forwarded to the engine
        /// and the response from engine has been sent to the browser.</param>
        /// <param name="onError">Callback to call on on error encountered while forwarding request and waiting for response or 
        /// while sending response to the browser.</param>
        /// <param name="isFirstTime">True if this is the first time the target stream is used in this function</param>
        private void ForwardRequestReturnResponse(IConnectionData connectionData, Action onComplete, Action<Exception> onError, bool isFirstTime) {
            if (connectionData == null) throw new ArgumentNullException(nameof(connectionData));

            ForwardRequest(connectionData, onComplete, exception => {
                // On the first failure with an already opened target stream, the stream is reset
                // once and the whole forward retried. The false flag stops a second retry, and
                // that failure goes to onError wrapped with the request subpath.
                if (connectionData.TargetStream != null && isFirstTime) {
                    _auditLog.Info(new AuditLogData(connectionData), Format.AsInvariant($"The already opened client to target failed to connect, trying to reconnect with a new client once. {connectionData.TargetStreamUri}"));

                    connectionData.ResetTargetStream(
                        () => ForwardRequestReturnResponse(connectionData, onComplete, onError, false),
                        onError
                    );
                }
                else {
                    onError.Invoke(new RequestHandlerException(() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_communication_httpchannel_could_not_establish_connection, connectionData.Request.ProxySubpath.ToUserString()), exception));
                }
            });
        }

        private void OnFullRequestForwarded(IConnectionData connectionData, AsyncStream targetStream, Action onComplete, Action<Exception> onError) {
            // Both streams are flushed before the response headers are awaited, so the engine has
            // received every byte of the request before anything is read back.
            connectionData.ClientStream.Flush();

            targetStream.Flush();

            _auditLog.Debug(
                new AuditLogData(connectionData),
                Format.AsInvariant($"Request forwarded; {targetStream.LocalEndPoint} <-> {targetStream.RemoteEndPoint}")
            );

            _headerParser.ParseResponseHeaders(targetStream, responseHeaders => ForwardResponseHeaders(connectionData, targetStream, responseHeaders, onComplete, onError), onError);
        }

        internal void ForwardResponseHeaders(IConnectionData connectionData, AsyncStream targetStream, IHttpResponseHeaders responseHeaders, Action onComplete, Action<Exception> onError) {
            _auditLog.Debug(
                new AuditLogData(connectionData),
                Format.AsInvariant($"Forwarding response; {connectionData.ClientStream.LocalEndPoint} <-> {connectionData.ClientStream.RemoteEndPoint}")
            );

            // Copy the original headers for caching.
            var orgHeaders = responseHeaders.GetCopy();
            responseHeaders.SetOrdinaryResponseHeaders(connectionData, _connectionDataValidator);

            // Get content length from header or zero if not present.
            var contentLength = 0L;
            if (responseHeaders.ContainsKey("Content-Length")) {
                contentLength = long.Parse(responseHeaders["Content-Length"], NumberFormatInfo.InvariantInfo);
            }

            // The client receives the modified headers, but the cache keeps the engine's untouched
            // copy taken above, so per-connection headers are never stored.
            responseHeaders.WriteToStream(false, connectionData.ClientStream, () => {
                var cacheStream = _staticContentCache.ShouldBeCached(connectionData, responseHeaders) ?
                    _scopedFactory.Resolve<ICacheWrapperAsyncStream>(connectionData.ContainingScope) :
                    null;

                var dest = (IAsyncStream)cacheStream ?? connectionData.ClientStream;

                // A non-zero Content-Length always takes precedence. A response with neither a
                // length nor chunked encoding is copied with a length of 0.
                if (contentLength != 0 || !responseHeaders.ContainsKeyWithValue("Transfer-Encoding", "chunked")) {
                    targetStream.TransferTo(dest, contentLength, () => OnTransferCompleted(), onError, null);
                }
                else {
                    TransferContentChunked(targetStream, dest, () => OnTransferCompleted(), onError, connectionData);
                }

                void OnTransferCompleted() {
                    connectionData.ClientStream.Flush();
                    targetStream.Flush();
                    // Content is stored only after the whole body has passed through the caching
                    // wrapper and both streams are flushed.
                    if (cacheStream != null) {
                        _staticContentCache.Store(connectionData, cacheStream, orgHeaders);
                    }
                    onComplete.Invoke();
                }
            }, onError);
        }

        private void TransferContentChunked(AsyncStream source, IAsyncStream destination, Action onComplete, Action<Exception> onError, IConnectionData connectionData) {
            var character = new byte[1];
            var sb = new StringBuilder();

            source.ReadWhile(
                b => {
                    character[0] = b;
                    var c = Encoding.ASCII.GetString(character)[0];
                    sb.Append(c);
                    return c != '\n';
                },
                () => OnChunkHeaderLineRead(source, destination, sb.ToString(), onComplete, onError, connectionData),
                onError
            );
        }

        private void OnChunkHeaderLineRead(AsyncStream source, IAsyncStream destination, string chunkSizeLine, Action onComplete, Action<Exception> onError, IConnectionData connectionData) {
            // The size is the hex digits before any whitespace or ';' extension, so
            // "1a;name=x\r\n" gives 26. A line with no hex digits, or one that does not parse,
            // makes Convert throw here instead of calling onError.
            var chunkLength = Convert.ToInt32(new string(chunkSizeLine.TakeWhile(c => !char.IsWhiteSpace(c) && c != ';').ToArray()), 16);
            if (chunkLength < 0) {
                onError.Invoke(new FormatException(Format.AsInvariant($"Invalid chunk size line \"{chunkSizeLine.Trim()}\"")));
                return;
            }
            // The size line is relayed byte for byte, including its extensions and line ending, so
            // the destination sees the same chunk framing the source sent.
            var chunkStartDelimiter = Encoding.ASCII.GetBytes(chunkSizeLine);

            destination.Write(
                chunkStartDelimiter, 0, chunkStartDelimiter.Length,
                () => {
                    // A zero-size chunk ends the body; only the trailer section follows it.
                    if (chunkLength == 0) {
                        TransferChunkTrailingHeaders(source, destination, onComplete, onError);
                    }
                    else {
                        // The extra 2 bytes carry the CRLF that ends each chunk's data, so for a
                        // 26-byte chunk 28 bytes are copied before the next size line is read.
                        source.TransferTo(destination, chunkLength + 2L, () => TransferContentChunked(source, destination, onComplete, onError, connectionData), onError, null);
                    }
                },
                onError
            );
        }

        private static void TransferChunkTrailingHeaders(AsyncStream source, IAsyncStream destination, Action onComplete, Action<Exception> onError) {
            var trailingHeaders = new List<byte>();
            source.ReadWhile(
                b => {
                    trailingHeaders.Add(b);
                    // A bare CRLF straight after the last chunk means no trailers, so reading
                    // stops after 2 bytes. Otherwise reading goes on until the last four bytes are
                    // CRLF CRLF, which ends the trailer block.
                    if (trailingHeaders.Count == 2) {
                        if (trailingHeaders[0] == '\r' && trailingHeaders[1] == '\n') return false;
                    }
                    else if (trailingHeaders.Count > 4) {
                        return !trailingHeaders.Skip(trailingHeaders.Count - 4).SequenceEqual(_twoLineFeeds);
                    }
                    return true;
                },
                () => destination.Write(trailingHeaders.ToArray(), 0, trailingHeaders.Count, onComplete, onError),
                onError
            );
        }
    }
}
