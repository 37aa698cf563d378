/*
 * Relays WebSocket frames in both directions between two sockets, one frame at a time per
 * direction. ConnectBoth starts two independent relay loops; each reads a frame from one socket,
 * sends it to the other, and reads again only after the send completes. An optional connect frame
 * can be sent to a socket ahead of the first frame relayed to it. Read and send failures are
 * logged, normalized, and passed to the error callback of the socket that failed.
 */
using System;
using System.Reflection;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.Logging;
using Proxy.Localization;

namespace Proxy.Communication.WebSocketProtocol
{
    internal class WebSocketConnector : IWebSocketConnector
    {
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _auditLog;

        public WebSocketConnector(IQSLogManager logManager)
        {
            if (logManager == null) throw new ArgumentNullException("logManager");
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
        }

        public void ConnectBoth(IWebSocket ws1,
            IWebSocket ws2,
            Action<Exception> onErrorFirst,
            Action<Exception> onErrorSecond,
            Frame ws1ConnectMessage = null,
            Frame ws2ConnectMessage = null)
        {
            ConnectTo(ws1, ws2, onErrorFirst, onErrorSecond, ws2ConnectMessage);
            // Each connect message belongs to the loop that writes to its socket, so
            // ws1ConnectMessage goes to the loop that reads from ws2.
            ConnectTo(ws2, ws1, onErrorSecond, onErrorFirst, ws1ConnectMessage);
        }

        private void ConnectTo(IWebSocket from, IWebSocket to, Action<Exception> onErrorFrom,
            Action<Exception> onErrorTo, Frame connectMessage)
        {
            if (from == null) throw new ArgumentNullException("from");
            if (to == null) throw new ArgumentNullException("to");

            // A one-element array lets the lambda call itself. Because the next read starts only
            // from the send completion, each direction never has more than one frame in flight.
            Action[] readAction = new Action[1];

            readAction[0] = () =>
            {
                from.Read(frame =>
                {
                    if (connectMessage != null)
                    {
                        var temp = connectMessage;
                        // Cleared before sending so that the connect message goes out once, ahead
                        // of the first relayed frame only; temp keeps the value for the send.
                        connectMessage = null;
                        SendConnectMessage(to, () => to.Send(frame, () => readAction[0](),
                            ex => OnWebSocketException(to, "sending", ex, onErrorTo)),
                            onErrorTo, temp);
                        return;
                    }

                    to.Send(frame, () => readAction[0](),
                        ex => OnWebSocketException(to, "sending", ex, onErrorTo));
                }, ex => OnWebSocketException(from, "reading", ex, onErrorFrom));
            };

            readAction[0]();
        }

        private void SendConnectMessage(IWebSocket webSocket, Action onComplete, Action<Exception> onError, Frame connectMessage)
        {
            webSocket.Send(connectMessage, onComplete, ex => OnWebSocketException(webSocket, "Sending connect message", ex, onError));
        }

        private void OnWebSocketException(IWebSocket webSocket, string action, Exception exception, Action<Exception> onComplete)
        {
            // Expected stream failures are logged at debug, and only when debug is enabled; an
            // ObjectDisposedException is rewrapped as an IOException, so callers see the same type
            // as for other IO errors. Any other exception is logged as a warning.
            if (exception is GeneralCommunicationException || exception is System.IO.IOException || exception is ObjectDisposedException)
            {
                if (_auditLog.IsDebugEnabled)
                {
                    _auditLog.Debug("Web socket " + webSocket.LocalEndPoint + " <-> " + webSocket.RemoteEndPoint +
                        " failed while " + action + " packets", exception);
                }
                if (exception is ObjectDisposedException)
                    exception = new System.IO.IOException(QPS.proxy_communication_streams_websocket_disposed, exception);
            }
            else
            {
                _auditLog.Warn("Web socket " + webSocket.LocalEndPoint + " <-> " + webSocket.RemoteEndPoint +
                    " failed while " + action + " packets", exception);
            }
            onComplete(exception);
        }
    }
}
