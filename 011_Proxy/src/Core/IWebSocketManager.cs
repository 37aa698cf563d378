/*
 * Holds the backend and frontend web sockets for one connection and exposes whether license access
 * is required. It closes the server socket with a ClientNotification and an optional callback, and
 * is disposable.
 */
using Proxy.Core.Connection;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Proxy.Communication.WebSocketProtocol;
using System;

namespace Proxy.Core
{
    public interface IWebSocketManager : IDisposable
    {
        IBackendWebSocket BackendWebSocket { get; }
        IFrontendWebSocket FrontendWebSocket { get; }

        void CloseServerSocket(ClientNotification notification, Action onSocketClosed = null);

        bool LicenseAccessRequired { get; }

        IConnectionData ConnectionData { get; }
    }
}
