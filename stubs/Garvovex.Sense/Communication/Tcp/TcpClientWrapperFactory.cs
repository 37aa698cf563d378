// Stand-in for the maker's shared framework: opens outgoing and accepts incoming TCP connections
// and wraps each in the caller's wrapper type.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Garvovex.Sense.Communication.Communication.Tcp
{
    public interface ITcpClientWrapperFactory<T> where T : ITcpClientWrapper
    {
        /// <summary>Connects to the host and port of the URI (the scheme's default port when it names none).</summary>
        void NewAndConnectedTcpClient(Uri uri, Action<T> onComplete, Action<Exception> onError, bool dualMode = false);

        /// <summary>
        /// Accepts one client: onAccept runs as soon as the socket is accepted, then onComplete with
        /// the wrapper. A failed accept goes to onAcceptError, a failure after it to onError.
        /// </summary>
        void AcceptTcpClient(TcpListener listener, Action onAccept, Action<T> onComplete, Action<Exception> onAcceptError, Action<Exception> onError, Action<string, string> progressLogger = null);
    }

    public class TcpClientWrapperFactory<T> : ITcpClientWrapperFactory<T> where T : ITcpClientWrapper
    {
        private readonly Func<TcpClient, T> _newWrapper;

        public TcpClientWrapperFactory(Func<TcpClient, T> newWrapper)
        {
            _newWrapper = newWrapper ?? throw new ArgumentNullException(nameof(newWrapper));
        }

        public void NewAndConnectedTcpClient(Uri uri, Action<T> onComplete, Action<Exception> onError, bool dualMode = false)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            TcpClient client;
            try
            {
                client = dualMode ? new TcpClient(AddressFamily.InterNetworkV6) : new TcpClient();
                if (dualMode)
                {
                    client.Client.DualMode = true;
                }
                client.NoDelay = true;
            }
            catch (Exception e)
            {
                onError(e);
                return;
            }
            var host = uri.HostNameType == UriHostNameType.IPv6 ? uri.Host.Trim('[', ']') : uri.Host;
            ConnectAsync(client, host, uri.Port).ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    client.Close();
                    onError(t.IsCanceled ? new OperationCanceledException() : t.Exception.GetBaseException());
                    return;
                }
                T wrapper;
                try
                {
                    wrapper = _newWrapper(client);
                }
                catch (Exception e)
                {
                    client.Close();
                    onError(e);
                    return;
                }
                onComplete(wrapper);
            }, TaskScheduler.Default);
        }

        private static Task ConnectAsync(TcpClient client, string host, int port)
        {
            // An address literal needs no name lookup; a host name is resolved to all its addresses.
            return IPAddress.TryParse(host, out var address) ? client.ConnectAsync(address, port) : client.ConnectAsync(host, port);
        }

        public void AcceptTcpClient(TcpListener listener, Action onAccept, Action<T> onComplete, Action<Exception> onAcceptError, Action<Exception> onError, Action<string, string> progressLogger = null)
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            Task<TcpClient> accept;
            try
            {
                accept = listener.AcceptTcpClientAsync();
            }
            catch (Exception e)
            {
                onAcceptError(e);
                return;
            }
            accept.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    onAcceptError(t.IsCanceled ? new OperationCanceledException() : t.Exception.GetBaseException());
                    return;
                }
                var client = t.Result;
                progressLogger?.Invoke("TcpClientWrapperFactory.AcceptTcpClient", "Accepted client " + client.Client.RemoteEndPoint);
                onAccept?.Invoke();
                T wrapper;
                try
                {
                    client.NoDelay = true;
                    wrapper = _newWrapper(client);
                }
                catch (Exception e)
                {
                    client.Close();
                    onError(e);
                    return;
                }
                onComplete(wrapper);
            }, TaskScheduler.Default);
        }
    }
}
