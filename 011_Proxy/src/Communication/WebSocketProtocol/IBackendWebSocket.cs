namespace Proxy.Communication.WebSocketProtocol
{
    /// <summary>
    /// The WebSocket towards the engine.
    /// </summary>
    public interface IBackendWebSocket : IProxyWebSocket
    {
    }
}
