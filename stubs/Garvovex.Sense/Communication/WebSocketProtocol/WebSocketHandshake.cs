// Stand-in for the maker's shared framework: the server side of the WebSocket opening handshake
// (RFC 6455 section 4.2), and the settings a WebSocket is built from.
using System;
using System.Security.Cryptography;
using System.Text;
using Garvovex.Sense.Communication.Communication.Header;

namespace Garvovex.Sense.Communication.Communication.WebSocketProtocol
{
    public interface IWebSocketHandshake
    {
        /// <summary>Checks the client's upgrade request and answers it with 101 Switching Protocols.</summary>
        void SendResponse(IAsyncStream stream, IHttpRequestHeaders requestHeaders, Action onComplete, Action<Exception> onError);
    }

    public class WebSocketHandshake : IWebSocketHandshake
    {
        private const string ACCEPT_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <param name="parseHeaderConfig">The header limits of the connection; the request head has already been read within them.</param>
        public WebSocketHandshake(ParseHeaderConfig parseHeaderConfig)
        {
        }

        public void SendResponse(IAsyncStream stream, IHttpRequestHeaders requestHeaders, Action onComplete, Action<Exception> onError)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (requestHeaders == null) throw new ArgumentNullException(nameof(requestHeaders));
            HttpResponseHeaders response;
            try
            {
                response = CreateResponse(requestHeaders);
            }
            catch (Exception e)
            {
                onError(e);
                return;
            }
            response.WriteToStream(false, stream, () =>
            {
                stream.Flush();
                onComplete();
            }, onError);
        }

        public static HttpResponseHeaders CreateResponse(IHttpRequestHeaders requestHeaders)
        {
            if (!requestHeaders.ContainsKeyWithValue("Upgrade", "websocket"))
            {
                throw new GeneralCommunicationException(CommunicationErrorType.WebSocketNotAccepted, 400);
            }
            if (requestHeaders["Sec-WebSocket-Version"]?.Trim() != "13")
            {
                throw new GeneralCommunicationException(CommunicationErrorType.WebSocketVersionNotSupported, 426);
            }
            var key = requestHeaders["Sec-WebSocket-Key"]?.Trim();
            if (!IsValidKey(key))
            {
                throw new GeneralCommunicationException(CommunicationErrorType.WebSocketKeyNotSupported, 400);
            }
            var response = new HttpResponseHeaders { Code = "101", Reason = "Switching Protocols" };
            response["Upgrade"] = "websocket";
            response["Connection"] = "Upgrade";
            response["Sec-WebSocket-Accept"] = AcceptValue(key);
            return response;
        }

        /// <summary>base64(SHA-1(key + the RFC 6455 GUID)).</summary>
        public static string AcceptValue(string key)
        {
            using (var sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + ACCEPT_GUID)));
            }
        }

        private static bool IsValidKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            try
            {
                return Convert.FromBase64String(key).Length == 16;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    public class WebSocketConfiguration
    {
        /// <param name="stream">The connection, after the opening handshake.</param>
        /// <param name="requestHeaders">The upgrade request that opened it.</param>
        /// <param name="isClient">This end opened the WebSocket: it masks what it sends and takes only unmasked frames.</param>
        /// <param name="parseHeaderConfig">The header limits of the connection.</param>
        public WebSocketConfiguration(IAsyncStream stream, IHttpRequestHeaders requestHeaders, bool isClient, ParseHeaderConfig parseHeaderConfig)
        {
            Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            RequestHeaders = requestHeaders;
            IsClient = isClient;
            ParseHeaderConfig = parseHeaderConfig ?? new ParseHeaderConfig();
        }

        public IAsyncStream Stream { get; }

        public IHttpRequestHeaders RequestHeaders { get; }

        public bool IsClient { get; }

        public ParseHeaderConfig ParseHeaderConfig { get; }
    }

    public class WebSocketEventArgs : EventArgs
    {
        public WebSocketEventArgs(Frame frame)
        {
            Frame = frame;
        }

        public Frame Frame { get; }
    }
}
