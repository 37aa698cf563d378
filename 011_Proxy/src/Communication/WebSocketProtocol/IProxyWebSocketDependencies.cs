/*
 * Bundles a proxy web socket's collaborators: the log managers, the connection data and a
 * handshake factory keyed by ParseHeaderConfig. GetWsConfigAndRegister yields a
 * WebSocketConfiguration for a stream, as client or server side, given the active websockets
 * counter. Because it is IDisposable, its owner must dispose it.
 */
using Proxy.Core.Connection;
using Proxy.Monitoring;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.Communication.Log;
using Garvovex.Sense.Logging;
using System;

namespace Proxy.Communication.WebSocketProtocol
{
    public interface IProxyWebSocketDependencies : IDisposable
    {
        ICommLogManager CommLogManager { get; }

        IConnectionData ConnectionData { get; }

        Func<ParseHeaderConfig, IWebSocketHandshake> NewHandshake { get; }

        IQSLogManager ServiceLogManager { get; }

        WebSocketConfiguration GetWsConfigAndRegister(IAsyncStream stream, bool isClient, ProxyPerformanceCounter activeWebsocketsCounter);
    }
}
