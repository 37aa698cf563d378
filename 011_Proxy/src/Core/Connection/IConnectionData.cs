/*
 * Holds per-connection state through request handling. This covers the client request and stream,
 * the target, target stream and node, the session and authentication flags, the virtual proxy, the
 * license result, headers to inject, and the cookie to set. Most members are settable, so
 * successive stages can fill them in. It is IDisposable, which makes its owner responsible for
 * releasing it.
 */
using Proxy.Communication.Streams;
using Proxy.Domain.Model;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Logging;
using Proxy.Ioc;
using System;
using System.Collections.Generic;
using ModuleBase;
using Proxy.SessionEstablishment;
using Proxy.Settings;
using SessionLogic;

namespace Proxy.Core.Connection
{
    public interface IConnectionData : IDisposable
    {
        IQSLog AuditLog { get; }
        string ConnectionId { get; }
        ConnectionState State { get; set; }
        IDictionary<string, string> InjectHeaders { get; }
        ITreeLifetimeScope ContainingScope { get; }
        SessionData Session { get; set; }
        bool IsAuthenticated { get; }
        bool IsAnonymousSession { get; }
        Request Request { get; set; }
        bool SecureRequest { get; }
        AsyncStream ClientStream { get; set; }
        string ClientHost { get; set; }
        string Origin { get; }
        Target Target { get; set; }
        AsyncStream TargetStream { get; set; }
        Uri TargetStreamUri { get; set; }
        Node TargetNode { get; set; }
        string ResponseSetCookie { get; set; }
        bool IsRedirectionSent { get; set; }
        IVirtualProxy VirtualProxy { get; set; }
        Uri LoginUri { get; }
        Uri LogoutUri { get; }

        /// <summary>
        /// The two flags choose whether client-target and target URI ids are created, and
        /// createTargetUriId defaults to false.
        /// </summary>
        Uri GetAuthenticationModuleUri(bool createClientTargetUriId, bool createTargetUriId = false);

        IAsyncStreamFactory AsyncStreamFactory { get; }

        IEnumerable<SessionUserAttribute> UserAttributes { get; }

        AccessTypeResult AccessTypeResult { get; set; }
    }
}
