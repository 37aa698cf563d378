/*
 * Joins two web sockets, each with its own error callback and an optional connect Frame that
 * defaults to null.
 */
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using System;

namespace Proxy.Communication.WebSocketProtocol
{
    public interface IWebSocketConnector
    {
        void ConnectBoth(IWebSocket ws1, IWebSocket ws2, Action<Exception> onErrorFirst, Action<Exception> onErrorSecond, Frame ws1ConnectMessage = null, Frame ws2ConnectMessage = null);
    }
}
