// Stand-in for the maker's shared framework: reads an HTTP/1.1 request or response head from an
// AsyncStream, within the configured limits.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Garvovex.Sense.Communication.Communication.Header
{
    public class ParseHeaderConfig
    {
        /// <summary>How long an idle connection may wait for the first byte of its next request; 0 waits for ever.</summary>
        public int KeepAliveTimeoutMilliseconds { get; set; }

        /// <summary>The most header lines a head may have, start line included; 0 for no limit.</summary>
        public int MaxHeaderLines { get; set; }

        /// <summary>The most bytes a head may have; 0 for no limit.</summary>
        public int MaxHeaderSizeBytes { get; set; }
    }

    public interface IHeaderParser
    {
        /// <summary>
        /// Gives null when the client closes the connection, or stays idle past the keep-alive
        /// time, before sending the first byte of a request.
        /// </summary>
        void ParseRequestHeaders(AsyncStream stream, Action<IHttpRequestHeaders> onComplete, Action<Exception> onError);

        void ParseResponseHeaders(AsyncStream stream, Action<IHttpResponseHeaders> onComplete, Action<Exception> onError);
    }

    public class HeaderParser : IHeaderParser
    {
        private static readonly Encoding _latin1 = Encoding.GetEncoding(28591);
        private readonly ParseHeaderConfig _config;

        public HeaderParser(ParseHeaderConfig config)
        {
            _config = config ?? new ParseHeaderConfig();
        }

        public void ParseRequestHeaders(AsyncStream stream, Action<IHttpRequestHeaders> onComplete, Action<Exception> onError)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            var idle = new IdleWatch(stream, _config.KeepAliveTimeoutMilliseconds);
            ReadHead(stream, true, idle, lines =>
            {
                idle.Stop();
                if (lines == null)
                {
                    onComplete(null);
                    return;
                }
                IHttpRequestHeaders headers;
                try
                {
                    headers = BuildRequest(lines);
                }
                catch (Exception e)
                {
                    onError(e);
                    return;
                }
                // The request's handling starts in onComplete: what it throws there is the request's error.
                try
                {
                    onComplete(headers);
                }
                catch (Exception e)
                {
                    onError(e);
                }
            }, e =>
            {
                idle.Stop();
                // A connection that ends, or is ended for idling, between requests just closes.
                if (idle.TimedOut || (!idle.ByteSeen && IsEndOfConnection(e)))
                {
                    onComplete(null);
                    return;
                }
                onError(e);
            });
        }

        public void ParseResponseHeaders(AsyncStream stream, Action<IHttpResponseHeaders> onComplete, Action<Exception> onError)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            ReadHead(stream, false, null, lines =>
            {
                IHttpResponseHeaders headers;
                try
                {
                    headers = BuildResponse(lines);
                }
                catch (Exception e)
                {
                    onError(e);
                    return;
                }
                onComplete(headers);
            }, onError);
        }

        /// <summary>Reads lines up to the empty line that ends the head; CR LF and bare LF both end a line.</summary>
        private void ReadHead(AsyncStream stream, bool isRequest, IdleWatch idle, Action<List<string>> onComplete, Action<Exception> onError)
        {
            var lines = new List<string>();
            var line = new List<byte>();
            var size = 0;
            Exception failure = null;

            stream.ReadWhile(b =>
            {
                if (idle != null) idle.ByteSeen = true;
                size++;
                if (_config.MaxHeaderSizeBytes > 0 && size > _config.MaxHeaderSizeBytes)
                {
                    failure = TooBig(isRequest);
                    return false;
                }
                if (b != (byte)'\n')
                {
                    line.Add(b);
                    return true;
                }
                if (line.Count > 0 && line[line.Count - 1] == (byte)'\r')
                {
                    line.RemoveAt(line.Count - 1);
                }
                var text = _latin1.GetString(line.ToArray());
                line.Clear();
                if (text.Length == 0)
                {
                    // Empty lines before the start line are skipped (RFC 7230 3.5); after it, one ends the head.
                    return lines.Count == 0;
                }
                lines.Add(text);
                if (_config.MaxHeaderLines > 0 && lines.Count > _config.MaxHeaderLines)
                {
                    failure = TooBig(isRequest);
                    return false;
                }
                return true;
            }, () =>
            {
                if (failure != null)
                {
                    onError(failure);
                    return;
                }
                onComplete(lines);
            }, onError);
        }

        private static IHttpRequestHeaders BuildRequest(List<string> lines)
        {
            var parts = lines[0].Split(' ');
            if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
            {
                throw new GeneralCommunicationException(CommunicationErrorType.MalformedHttpRequest, 400);
            }
            var headers = new HttpRequestHeaders { Verb = parts[0], Path = parts[1], Version = parts[2] };
            AddFields(headers, lines, CommunicationErrorType.MalformedHttpRequest, 400);
            return headers;
        }

        private static IHttpResponseHeaders BuildResponse(List<string> lines)
        {
            var first = lines[0];
            var firstSpace = first.IndexOf(' ');
            if (firstSpace <= 0 || !first.StartsWith("HTTP/", StringComparison.Ordinal))
            {
                throw new GeneralCommunicationException(CommunicationErrorType.MalformedHttpResponse, 502);
            }
            var rest = first.Substring(firstSpace + 1);
            var secondSpace = rest.IndexOf(' ');
            var code = secondSpace < 0 ? rest : rest.Substring(0, secondSpace);
            if (code.Length != 3 || !int.TryParse(code, out _))
            {
                throw new GeneralCommunicationException(CommunicationErrorType.MalformedHttpResponse, 502);
            }
            var headers = new HttpResponseHeaders
            {
                Version = first.Substring(0, firstSpace),
                Code = code,
                Reason = secondSpace < 0 ? string.Empty : rest.Substring(secondSpace + 1)
            };
            AddFields(headers, lines, CommunicationErrorType.MalformedHttpResponse, 502);
            return headers;
        }

        private static void AddFields(HttpHeaders headers, List<string> lines, CommunicationErrorType malformed, int httpCode)
        {
            for (var i = 1; i < lines.Count; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0 || char.IsWhiteSpace(lines[i][colon - 1]) || char.IsWhiteSpace(lines[i][0]))
                {
                    throw new GeneralCommunicationException(malformed, httpCode);
                }
                headers.Add(lines[i].Substring(0, colon), lines[i].Substring(colon + 1).Trim());
            }
        }

        private static Exception TooBig(bool isRequest)
            => new GeneralCommunicationException(CommunicationErrorType.HttpHeaderTooBig, isRequest ? 431 : 502);

        private static bool IsEndOfConnection(Exception e)
            => (e as GeneralCommunicationException)?.CommunicationError == CommunicationErrorType.RemoteHostClosedConnection
               || e is System.IO.IOException || e is ObjectDisposedException;

        /// <summary>Closes the stream when no byte of a request has come within the keep-alive time.</summary>
        private sealed class IdleWatch
        {
            private readonly Timer _timer;

            public IdleWatch(AsyncStream stream, int timeoutMilliseconds)
            {
                if (timeoutMilliseconds > 0)
                {
                    _timer = new Timer(_ =>
                    {
                        if (ByteSeen) return;
                        TimedOut = true;
                        stream.Close();
                    }, null, timeoutMilliseconds, Timeout.Infinite);
                }
            }

            public volatile bool ByteSeen;

            public bool TimedOut { get; private set; }

            public void Stop() => _timer?.Dispose();
        }
    }
}
