/*
 * Accepts web sockets on a connection, either the next one or one that is sent a single
 * ClientMessage. Both take an onShutdown callback.
 */
using Proxy.Core.Connection;
using Garvovex.Sense.Communication.Communication.Proxy;
using System;

namespace Proxy.Communication.WebSocketProtocol
{
    public interface IProxyWebSocketFactory
    {
        void AcceptNextWebSocket(IConnectionData connectionData, Action onShutdown);
        void AcceptWebSocketAndSendSingleMessage(IConnectionData connectionData, ClientMessage message, Action onShutdown);
    }
}
