/*
 * Extends IWebSocket with a last-activity timestamp, which callers refresh through
 * UpdateLastActivity.
 */
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using System;

namespace Proxy.Communication.WebSocketProtocol
{
    public interface IProxyWebSocket : IWebSocket
    {
        DateTime LastActivity { get; }
        void UpdateLastActivity();
    }
}
