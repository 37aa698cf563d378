using System;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;

namespace Proxy.Communication.WebSocketProtocol
{
    /// <summary>
    /// The WebSocket towards the engine.
    /// </summary>
    public interface IBackendWebSocket : IWebSocket
    {
        DateTime LastActivity { get; }
        void UpdateLastActivity();
    }
}
