/*
 * Declares a disposable per-session record exposing a SessionId that tracks last activity, the
 * latest AccessTypeResult with a pending flag and a granted-until time, a settable capability
 * list, registered IWebSocketManager instances, and a final ClientNotification.
 */
using Proxy.Core;
using Proxy.Domain.Model;
using Garvovex.Sense.Communication.Communication.Proxy;
using System;
using System.Collections.Generic;

namespace Proxy.SessionEstablishment.Session
{
    public interface IMetaSession : IDisposable
    {
        void UpdateLastActivity();
        DateTime LastActivity { get; }

        AccessTypeResult AccessTypeResult { get; }
        bool PendingAccessRequest { get; }
        DateTime AccessGrantedUntil { get; }

        void ProcessAccessTypeResult(AccessTypeResult result);

        List<string> Capabilities { get; set; }

        string SessionId { get; }

        bool Register(IWebSocketManager webSocket);
        bool Deregister(IWebSocketManager webSocket);
        void SetFinalNotification(ClientNotification clientNotification);
    }
}
