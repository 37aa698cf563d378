// Stand-in for the maker's shared framework: a TcpClient that remembers its end points and tells
// when it has been disposed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Garvovex.Sense.Communication.Communication.Tcp
{
    public interface ITcpClientWrapper : IDisposable
    {
        EndPoint LocalEndPoint { get; }

        EndPoint RemoteEndPoint { get; }

        bool Disposed { get; }

        Stream GetStream();

        /// <summary>Raised once, by the first Dispose.</summary>
        event EventHandler WasDisposed;
    }

    public class TcpClientWrapper : ITcpClientWrapper
    {
        private readonly TcpClient _client;
        private int _disposed;

        public TcpClientWrapper(TcpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            // Read once while the socket is connected; a closed socket can no longer tell them.
            LocalEndPoint = client.Client.LocalEndPoint;
            RemoteEndPoint = client.Client.RemoteEndPoint;
        }

        public EndPoint LocalEndPoint { get; }

        public EndPoint RemoteEndPoint { get; }

        public bool Disposed => _disposed != 0;

        public event EventHandler WasDisposed;

        public Stream GetStream() => _client.GetStream();

        public void Dispose()
        {
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            _client.Close();
            WasDisposed?.Invoke(this, EventArgs.Empty);
        }

        public override string ToString() => LocalEndPoint + " <-> " + RemoteEndPoint;
    }
}
