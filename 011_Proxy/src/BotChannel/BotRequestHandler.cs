/*
 * Forwards a client HTTP request to its target stream through a chain of asynchronous callbacks,
 * then reads the target's response headers. ForwardRequest strips reserved proxy headers, adds the
 * connection's injected headers and writes the header block. It then copies the body either by
 * Content-Length or chunk by chunk. OnFullRequestForwarded flushes both streams and parses the
 * response. The AppId on the bot utilities is cleared whenever a step fails or the response status
 * is not 200, and left as is otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Proxy.SessionEstablishment.Parsing;
using Proxy.Util;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Logging;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Proxy.Core.Connection;

namespace Proxy.BotChannel
{
    public class BotRequestHandler : IBotRequestHandler
    {
        private readonly IQSLog _auditLog;
        private readonly IHttpHeaderParser _headerParser;
        private readonly IBotUtils _botUtils;
        /// <summary>
        /// Names of headers a client may not send. They are removed before InjectHeaders is
        /// applied, so any such-named header reaching the target comes from injection.
        /// </summary>
        private readonly List<string> _blacklistedProxyHeaders = new List<string>
        {
            "X-Garvovex-Trace",
            "X-Garvovex-Security",
            "X-Garvovex-ProxyId",
            "X-Garvovex-ProxySession",
            "X-Garvovex-Capabilities",
            "X-Garvovex-App",
            "X-Garvovex-User"
        };
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;


        public BotRequestHandler(IQSLogManager logManager, IHttpHeaderParser headerParser, IBotUtils botUtils)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }

            // headerParser is required, but botUtils is stored without a null check.
            _headerParser = headerParser ?? throw new ArgumentNullException(nameof(headerParser));

            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _botUtils = botUtils;

        }

        public void ForwardRequestReturnResponse(IConnectionData connectionData)
        {
            if (connectionData == null)
            {
                throw new ArgumentNullException(nameof(connectionData));
            }

            // Any failure reported during forwarding clears AppId on the bot utilities.
            ForwardRequest(connectionData, (exception) => 
            {
                _botUtils.AppId = string.Empty;
            });
        }

        private void ForwardRequest(IConnectionData connectionData, Action<Exception> onError)
        {
            var targetStream = connectionData.TargetStream;
            _auditLog.Debug(new AuditLogData(connectionData), Format.AsInvariant($"Forwarding request to {targetStream.RemoteUri}, stream {targetStream.LocalEndPoint} <-> {targetStream.RemoteEndPoint}, first line is {connectionData.Request.Headers.FirstLine}"));

            // The header names are matched case-insensitively, so "x-garvovex-user" is purged too.
            // The keys are collected with ToList first because removing while enumerating
            // HeaderKeys would modify the collection being iterated.
            var headersToPurge = connectionData.Request.Headers.HeaderKeys.Where(receivedHeader => _blacklistedProxyHeaders.Any(header => header.Equals(receivedHeader, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var headerKeyToPurge in headersToPurge)
            {
                connectionData.Request.Headers.Remove(headerKeyToPurge);
                _auditLog.Debug(new AuditLogData(connectionData), Format.AsInvariant($"Prohibited use of headers detected, \"{headerKeyToPurge}\" has been purged from the request"));
            }

            // Runs after the purge, so injected values add headers or overwrite existing ones by
            // key.
            foreach (var header in connectionData.InjectHeaders)
            {
                connectionData.Request.Headers[header.Key] = header.Value;
            }

            // The continuation runs once the header block has been written. Its error callback
            // clears AppId directly and does not call onError.
            connectionData.Request.Headers.WriteToStream(connectionData.ResponseSetCookie != null, targetStream, () =>
                {
                    // If client is expecting 100-continue, parse it and send it to the client
                    if (connectionData.Request.Headers.ContainsKeyWithValue("Expect", "100-continue"))
                    {
                        // The interim response from the target is read and relayed to the client.
                        // Only a "100" code releases the body; any other code skips the body and
                        // goes straight to reading the final response.
                        _headerParser.ParseResponseHeaders(targetStream, continueResponse =>
                            {
                                continueResponse.WriteToStream(false, connectionData.ClientStream, () =>
                                    {
                                        if (continueResponse.Code == "100")
                                        {
                                            TransferRequestContent();
                                        }
                                        else
                                        {
                                            OnFullRequestForwarded(connectionData, targetStream);
                                        }
                                    }, onError, persistent: true);
                            }, onError);
                    }
                    else
                    {
                        TransferRequestContent();
                    }

                    void TransferRequestContent()
                    {
                        // With no underlying client stream none of the branches runs, so
                        // OnFullRequestForwarded is not reached for this request.
                        if (connectionData.ClientStream.UnderlyingStream() != null)
                        {
                            if (connectionData.Request.Headers.ContainsKey("Content-Length"))
                            {
                                // Exactly Content-Length bytes are copied. Content-Length wins
                                // when both it and chunked encoding are present.
                                connectionData.ClientStream.TransferTo(targetStream, long.Parse(connectionData.Request.Headers["Content-Length"], CultureInfo.InvariantCulture), () => OnFullRequestForwarded(connectionData, targetStream), onError);
                            }
                            else if (connectionData.Request.Headers.ContainsKeyWithValue("Transfer-Encoding", "chunked"))
                            {
                                TransferContentChunked(connectionData.ClientStream, targetStream, () => OnFullRequestForwarded(connectionData, targetStream), onError, connectionData);
                            }
                            else
                            {
                                // A request with neither header is treated as having no body.
                                OnFullRequestForwarded(connectionData, targetStream);
                            }
                        }
                    }

                }, (exception) =>
                {
                    _botUtils.AppId = string.Empty;
                }, persistent: true);
        }

        private void OnFullRequestForwarded(IConnectionData connectionData, AsyncStream targetStream)
        {
            // Both streams are flushed before the response is read, so the whole request has been
            // pushed to the target.
            connectionData.ClientStream.Flush();
            targetStream.Flush();
            _auditLog.Debug(new AuditLogData(connectionData), Format.AsInvariant($"Request forwarded; {targetStream.LocalEndPoint} <-> {targetStream.RemoteEndPoint}"));

            _headerParser.ParseResponseHeaders(targetStream, (responseHeaders) => 
            {
                ResetAppId(connectionData, responseHeaders);
            }, (exception) => 
            {
                _botUtils.AppId = string.Empty;
            });
        }

        private void ResetAppId(IConnectionData connectionData, IHttpResponseHeaders responseHeaders)
        {
            // A null copy leaves AppId unchanged. Any status other than "200" clears it, e.g. 401
            // or even 204.
            var responseHeadersCopy = responseHeaders.GetCopy();

            if (responseHeadersCopy != null && responseHeadersCopy.Code != "200")
            {
                _auditLog.Debug(new AuditLogData(connectionData), Format.AsInvariant($"Returned; {responseHeadersCopy.Code} Status Code"));
                _botUtils.AppId = string.Empty;
            }
        }

        /// <summary>
        /// CR LF CR LF, the blank line that ends a chunked trailer section.
        /// </summary>
        private static readonly byte[] _twoLineFeeds = { 13, 10, 13, 10 };
        private void TransferContentChunked(AsyncStream source, IAsyncStream destination, Action onComplete, Action<Exception> onError, IConnectionData connectionData)
        {
            // The chunk-size line is read one byte at a time, up to and including the line feed,
            // with each byte decoded as ASCII.
            var buffer = new byte[1];
            var sb = new StringBuilder();
            source.ReadWhile(b =>
            {
                buffer[0] = b;
                var s = Encoding.ASCII.GetString(buffer);
                var c = s[0];
                sb.Append(c);

                return c != '\n';
            }, () => OnChunkHeaderLineRead(source, destination, sb.ToString(), onComplete, onError, connectionData), onError);
        }

        private void OnChunkHeaderLineRead(AsyncStream source, IAsyncStream destination, string chunkSizeLine, Action onComplete, Action<Exception> onError, IConnectionData connectionData)
        {
            // The size is the hex digits before any whitespace or ";" extension, so "1A;ext=1\r\n"
            // gives 26. Convert.ToInt32 reads "FFFFFFFF" as -1, which the range check rejects. The
            // upper bound keeps chunkLength + 2 from overflowing.
            var chunkLength = Convert.ToInt32(new string(chunkSizeLine.TakeWhile(c => !char.IsWhiteSpace(c) && c != ';').ToArray()), 16);
            if (chunkLength < 0 || chunkLength > int.MaxValue - 2)
            {
                onError(new FormatException("Invalid chunk size in request body"));
                return;
            }

            // The size line is passed on unchanged, extensions and CRLF included.
            var chunkSizeBytes = Encoding.ASCII.GetBytes(chunkSizeLine);
            destination.Write(chunkSizeBytes, 0, chunkSizeBytes.Length, () =>
            {
                if (chunkLength == 0)
                {
                    TransferChunkTrailingHeaders(source, destination, onComplete, onError);
                }
                else
                {
                    // Copies the chunk data plus its trailing CRLF, e.g. 28 bytes for a 26-byte
                    // chunk, then reads the next size line.
                    source.TransferTo(destination, chunkLength + 2, () => TransferContentChunked(source, destination, onComplete, onError, connectionData), onError);
                }
            }, onError);
        }

        private static void TransferChunkTrailingHeaders(AsyncStream source, IAsyncStream destination, Action onComplete, Action<Exception> onError)
        {
            var trailingHeaders = new List<byte>();
            // Bytes are collected until either a lone CRLF right after the zero-size chunk or a
            // trailer block ending in CR LF CR LF. The collected bytes, terminator included, are
            // then written out and onComplete runs.
            source.ReadWhile(b =>
            {
                trailingHeaders.Add(b);
                if (trailingHeaders.Count == 2)
                {
                    if (trailingHeaders[0] == 13 && trailingHeaders[1] == 10)
                    {
                        // no trailing headers, stop here
                        return false;
                    }
                }
                else if (trailingHeaders.Count > 4)
                {
                    return !trailingHeaders.Skip(trailingHeaders.Count - 4).SequenceEqual(_twoLineFeeds);
                }

                return true;
            }, () => destination.Write(trailingHeaders.ToArray(), 0, trailingHeaders.Count, onComplete, onError), onError);
        }
    }
}
