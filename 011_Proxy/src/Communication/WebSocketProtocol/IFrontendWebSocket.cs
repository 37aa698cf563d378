/*
 * Adds ClientMessage sending to a proxy web socket, with one variant that also closes the socket.
 * Each variant takes a callback that runs once the message is sent.
 */
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using System;

namespace Proxy.Communication.WebSocketProtocol
{
    public interface IFrontendWebSocket : IProxyWebSocket, IWebSocket
    {
        void SendClientMessage(ClientMessage message, Action onMessageSent);
        void SendClientMessageAndClose(ClientMessage message, Action onMessageSent);
    }
}
