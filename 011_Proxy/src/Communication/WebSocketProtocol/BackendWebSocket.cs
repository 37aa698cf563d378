/*
 * Wraps the proxy's connection to the engine (its target stream) as a websocket, passing the
 * active engine websockets counter to its configuration, and records when it was last active.
 */
using System;
using Proxy.Monitoring;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;

namespace Proxy.Communication.WebSocketProtocol {
    [IoCInstancePerLifetime]
    public sealed class BackendWebSocket : WebSocket, IBackendWebSocket {
        public BackendWebSocket(IProxyWebSocketDependencies dependencies) : base(dependencies.GetWsConfigAndRegister(dependencies.ConnectionData.TargetStream, true, ProxyPerformanceCounter.ActiveEngineWebsockets), dependencies.CommLogManager, dependencies.NewHandshake) { }

        public override bool IsProxy => true;

        /// <summary>
        /// Holds the default DateTime until UpdateLastActivity is first called; the value set there
        /// is UTC.
        /// </summary>
        public DateTime LastActivity { get; private set; }

        public void UpdateLastActivity() => LastActivity = DateTime.UtcNow;
    }
}
