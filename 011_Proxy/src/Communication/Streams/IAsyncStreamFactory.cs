/*
 * Opens an AsyncStream to a target Uri, or accepts one from a client on a TcpListener using an
 * X509 certificate. Accepting has separate callbacks for the accept step and for completion,
 * optional progress logging, and an opt-in client certificate requirement.
 */
using System;
using System.Net.Sockets;
using Garvovex.Sense.Communication.Communication;
using System.Security.Cryptography.X509Certificates;
using Proxy.Core.Connection;

namespace Proxy.Communication.Streams
{
    public interface IAsyncStreamFactory
    {
        void CreateStreamToServer(Uri targetUri, IConnectionData connectionData, Action<AsyncStream> onComplete, Action<Exception> onError);
        void AcceptStreamFromClient(TcpListener listener, X509Certificate2 certificate, IConnectionData connectionData, Action onAccept, Action<AsyncStream> onComplete, Action<Exception> onAcceptError, Action<Exception> onError, Action<string, string> progressLogger = null, bool requireClientCert = false);
    }
}
