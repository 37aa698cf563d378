/*
 * Builds both ends of a proxied connection as AsyncStream objects. CreateStreamToServer opens a
 * TCP connection to the target URI and then negotiates as client. AcceptStreamFromClient waits on
 * a listener, records the caller's address in the connection data and then negotiates as server
 * with the given certificate. In each direction the SSL mode is chosen from the request and from
 * global settings before the stream factory negotiates, and results and failures come back only
 * through the supplied callbacks. Negotiation attempts and failures are written to the audit log.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Reflection;

using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Exceptions;
using Proxy.Util;

using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Tcp;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Communication.Communication.Security;
using Proxy.Communication.Tcp;

namespace Proxy.Communication.Streams
{
    [IoCInstancePerLifetime]
    public class AsyncStreamFactory : IAsyncStreamFactory
    {
        /// <summary>
        /// Type used to name the audit logger.
        /// </summary>
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _auditLog;

        private readonly ITcpClientWrapperFactory<IProxyTcpClientWrapper> _clientWrapperFactory;
        private readonly IStreamFactory _streamFactory;

        public AsyncStreamFactory(IQSLogManager logManager, ITcpClientWrapperFactory<IProxyTcpClientWrapper> clientWrapperFactory, IStreamFactory streamFactory)
        {
            if (logManager == null)
                throw new ArgumentNullException("logManager");
            if (clientWrapperFactory == null)
                throw new ArgumentNullException("clientWrapperFactory");
            if (streamFactory == null)
                throw new ArgumentNullException("streamFactory");

            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);

            _clientWrapperFactory = clientWrapperFactory;
            _streamFactory = streamFactory;
        }

        public void CreateStreamToServer(Uri targetUri, IConnectionData connectionData, Action<AsyncStream> onComplete, Action<Exception> onError)
        {
            // Socket-level connection failures are wrapped in ConnectionNotEstablishedException
            // together with the connection data; any other exception is passed on unchanged.
            _clientWrapperFactory.NewAndConnectedTcpClient(targetUri, client => GetStreamToServer(client, targetUri, connectionData, onComplete, onError), exception =>
            {
                if (exception is SocketException)
                    onError(new ConnectionNotEstablishedException(connectionData, exception));
                else
                    onError(exception);
            }, 
            QPSMain.DualMode);
        }

        public void AcceptStreamFromClient(
            TcpListener listener,
            X509Certificate2 certificate, 
            IConnectionData connectionData, 
            Action onAccept, 
            Action<AsyncStream> onComplete, 
            Action<Exception> onAcceptError, 
            Action<Exception> onError,
            Action<string, string> progressLogger = null,
            bool requireClientCert = false)
        {
            // Only the listener is checked up front; the other arguments are passed on as given.
            if (listener == null)
                throw new ArgumentNullException("listener");
            progressLogger?.Invoke("AsyncStreamFactory.AcceptStreamFromClient",
                "About to accept client");
            _clientWrapperFactory.AcceptTcpClient(listener, onAccept, tcpClient =>
            {
                // Recorded before negotiation, so the progress message and the audit entry in
                // GetStreamFromClient can include the client host.
                connectionData.ClientHost = ((IPEndPoint)tcpClient.RemoteEndPoint).Address.ToString();
                GetStreamFromClient(tcpClient, certificate, connectionData, onComplete, onError,
                    progressLogger, requireClientCert);
            }, onAcceptError, onError, progressLogger);
        }

        private void GetStreamToServer(IProxyTcpClientWrapper proxyTcpClient, Uri remoteUri, IConnectionData connectionData, Action<AsyncStream> onComplete, Action<Exception> onError)
        {
            // Engine data routes run without SSL when the ProxyEngineSsl setting is off, and every
            // other case requires a remote certificate. Example: an EngineData route gives
            // SslConnection.Off with ProxyEngineSsl false and RequireRemoteCertificate with it
            // true.
            var secureApp = connectionData.Request.RouteType == Garvovex.Sense.Communication.Communication.Proxy.ProxyRouteType.EngineData;
            var sslConnection = secureApp && !QPSMain.ProxyEngineSsl ? SslConnection.Off : SslConnection.RequireRemoteCertificate;

            _auditLog.DebugFormat(new AuditLogData(connectionData), "Negotiating connection as client {0} <-> {1}, using: {2}", proxyTcpClient.LocalEndPoint, proxyTcpClient.RemoteEndPoint, sslConnection);

            _streamFactory.NegotiateAsClient(proxyTcpClient, remoteUri, sslConnection, true, null, onComplete, exception =>
            {
                // The failure is logged before it goes to onError, so the warning records both
                // endpoints and the SSL mode that was tried.
                _auditLog.WarnFormat("Connection negotiation as client failed {0} <-> {1}, using: {2}", proxyTcpClient.LocalEndPoint, proxyTcpClient.RemoteEndPoint, sslConnection);
                onError(exception);
            });
        }

        private void GetStreamFromClient(IProxyTcpClientWrapper proxyTcpClient, X509Certificate2 certificate, IConnectionData connectionData, Action<AsyncStream> onComplete, Action<Exception> onError, Action<string, string> progressLogger = null, bool requireClientCert = false)
        {
            // Plain requests use SslConnection.Off. Secure requests require a client certificate
            // only when requireClientCert is set and use BypassCredentialPolicy otherwise.
            var sslConnection = connectionData.SecureRequest ? (requireClientCert ? SslConnection.RequireRemoteCertificate : SslConnection.BypassCredentialPolicy) : SslConnection.Off;

            if (progressLogger != null)
            {
                progressLogger("AsyncStreamFactory.GetStreamFromClient",
                    $"About to negotiate as server, sslConnection={sslConnection}, clientHost={connectionData.ClientHost}");
            }
            _auditLog.DebugFormat(new AuditLogData(connectionData), "Negotiating connection as server {0} <-> {1}, using: {2}", proxyTcpClient.LocalEndPoint, proxyTcpClient.RemoteEndPoint, sslConnection);

            // progressLogger may be null and is passed on as is.
            _streamFactory.NegotiateAsServer(proxyTcpClient, certificate, sslConnection, onComplete, exception =>
            {
                _auditLog.WarnFormat("Connection negotiation as server failed {0} <-> {1}, using: {2}", proxyTcpClient.LocalEndPoint, proxyTcpClient.RemoteEndPoint, sslConnection);
                onError(exception);
            }, progressLogger);
        }
    }
}
