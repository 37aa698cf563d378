// Stand-in for the maker's shared framework: turns a connected TCP client into an AsyncStream,
// plain or over TLS (SslStream), as client or as server.
using System;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Garvovex.Sense.Communication.Communication.Tcp;

namespace Garvovex.Sense.Communication.Communication.Security
{
    public enum SslConnection
    {
        /// <summary>Plain TCP, no TLS.</summary>
        Off,

        /// <summary>TLS; the peer's certificate is not asked for (server) or not judged (client).</summary>
        BypassCredentialPolicy,

        /// <summary>TLS; the peer must present a certificate.</summary>
        RequireRemoteCertificate
    }

    public interface IStreamFactory
    {
        /// <summary>
        /// Opens the stream to remoteUri over the connected client. closeClientWithStream makes
        /// the stream's Close dispose the client; clientCertificate, when given, is offered to the server.
        /// </summary>
        void NegotiateAsClient(ITcpClientWrapper client, Uri remoteUri, SslConnection sslConnection, bool closeClientWithStream, X509Certificate2 clientCertificate, Action<AsyncStream> onComplete, Action<Exception> onError);

        void NegotiateAsServer(ITcpClientWrapper client, X509Certificate2 certificate, SslConnection sslConnection, Action<AsyncStream> onComplete, Action<Exception> onError, Action<string, string> progressLogger = null);
    }

    public class StreamFactory : IStreamFactory
    {
        private const SslProtocols PROTOCOLS = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls;

        private readonly IEnvironmentWrapper _environment;

        public StreamFactory(IEnvironmentWrapper environment = null)
        {
            _environment = environment;
        }

        public void NegotiateAsClient(ITcpClientWrapper client, Uri remoteUri, SslConnection sslConnection, bool closeClientWithStream, X509Certificate2 clientCertificate, Action<AsyncStream> onComplete, Action<Exception> onError)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (remoteUri == null) throw new ArgumentNullException(nameof(remoteUri));
            var owner = closeClientWithStream ? client : null;
            if (sslConnection == SslConnection.Off)
            {
                Complete(client, client.GetStream(), remoteUri, owner, onComplete, onError);
                return;
            }

            var ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => Accept(sslConnection, certificate, errors),
                (sender, targetHost, localCertificates, remoteCertificate, acceptableIssuers) => clientCertificate);
            var certificates = clientCertificate == null ? new X509CertificateCollection() : new X509CertificateCollection(new X509Certificate[] { clientCertificate });
            Task authentication;
            try
            {
                authentication = ssl.AuthenticateAsClientAsync(remoteUri.DnsSafeHost, certificates, PROTOCOLS, false);
            }
            catch (Exception e)
            {
                Fail(ssl, client, e, onError);
                return;
            }
            authentication.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    Fail(ssl, client, Unwrap(t), onError);
                    return;
                }
                Complete(client, ssl, remoteUri, owner, onComplete, onError);
            }, TaskScheduler.Default);
        }

        public void NegotiateAsServer(ITcpClientWrapper client, X509Certificate2 certificate, SslConnection sslConnection, Action<AsyncStream> onComplete, Action<Exception> onError, Action<string, string> progressLogger = null)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (sslConnection == SslConnection.Off)
            {
                Complete(client, client.GetStream(), null, client, onComplete, onError);
                return;
            }
            if (certificate == null)
            {
                client.Dispose();
                onError(new AuthenticationException("No server certificate to negotiate TLS with"));
                return;
            }

            var requireClientCertificate = sslConnection == SslConnection.RequireRemoteCertificate;
            var ssl = new SslStream(client.GetStream(), false, (sender, remote, chain, errors) => Accept(sslConnection, remote, errors));
            progressLogger?.Invoke("StreamFactory.NegotiateAsServer", "TLS handshake started, client certificate required: " + requireClientCertificate);
            Task authentication;
            try
            {
                authentication = ssl.AuthenticateAsServerAsync(certificate, requireClientCertificate, PROTOCOLS, false);
            }
            catch (Exception e)
            {
                Fail(ssl, client, e, onError);
                return;
            }
            authentication.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    progressLogger?.Invoke("StreamFactory.NegotiateAsServer", "TLS handshake failed");
                    Fail(ssl, client, Unwrap(t), onError);
                    return;
                }
                progressLogger?.Invoke("StreamFactory.NegotiateAsServer", "TLS handshake done, " + ssl.SslProtocol);
                Complete(client, ssl, null, client, onComplete, onError);
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// The certificate policy: with RequireRemoteCertificate a certificate must be presented;
        /// chain and name are not judged here, since the site's certificates come from its own
        /// root, which need not be in this machine's trust store.
        /// </summary>
        private static bool Accept(SslConnection sslConnection, X509Certificate remoteCertificate, SslPolicyErrors errors)
        {
            if (sslConnection != SslConnection.RequireRemoteCertificate)
            {
                return true;
            }
            return remoteCertificate != null && (errors & SslPolicyErrors.RemoteCertificateNotAvailable) == 0;
        }

        private void Complete(ITcpClientWrapper client, System.IO.Stream stream, Uri remoteUri, IDisposable owner, Action<AsyncStream> onComplete, Action<Exception> onError)
        {
            AsyncStream asyncStream;
            try
            {
                asyncStream = new AsyncStream(stream, client.LocalEndPoint, client.RemoteEndPoint, remoteUri, owner, _environment);
            }
            catch (Exception e)
            {
                client.Dispose();
                onError(e);
                return;
            }
            onComplete(asyncStream);
        }

        private static void Fail(SslStream ssl, ITcpClientWrapper client, Exception exception, Action<Exception> onError)
        {
            try
            {
                ssl.Dispose();
            }
            catch (Exception)
            {
                // the handshake already failed; that is the error to report
            }
            client.Dispose();
            onError(exception);
        }

        private static Exception Unwrap(Task task)
            => task.IsCanceled ? new OperationCanceledException() : task.Exception.GetBaseException();
    }
}
