// Stand-in for the maker's shared framework: a callback-driven stream over a TCP or TLS stream,
// with a read buffer so that header parsing, chunk framing and body transfers can share it.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Garvovex.Sense.Communication.Communication
{
    public interface IAsyncStream
    {
        /// <summary>The URI the stream was opened to (client side), or tcp://address:port of the peer.</summary>
        Uri RemoteUri { get; }

        EndPoint LocalEndPoint { get; }

        EndPoint RemoteEndPoint { get; }

        bool Closed { get; }

        /// <summary>Writes are queued, so overlapping calls reach the wire whole and in call order.</summary>
        void Write(byte[] buffer, int offset, int length, Action onComplete, Action<Exception> onError);

        /// <summary>Waits for queued writes and flushes the stream; failures were already reported to the writers.</summary>
        void Flush();

        void Close();

        /// <summary>Reads what is available, at least one byte; 0 means the peer closed the stream.</summary>
        void Read(byte[] buffer, int offset, int count, Action<int> onComplete, Action<Exception> onError);

        /// <summary>Reads exactly count bytes; the end of the stream before that is an error.</summary>
        void ReadAll(byte[] buffer, int offset, int count, Action onComplete, Action<Exception> onError);

        /// <summary>Hands each byte to the predicate, consuming it, until the predicate returns false.</summary>
        void ReadWhile(Func<byte, bool> predicate, Action onComplete, Action<Exception> onError);

        /// <summary>Copies exactly count bytes to the destination; onProgress gets the bytes moved so far.</summary>
        void TransferTo(IAsyncStream destination, long count, Action onComplete, Action<Exception> onError, Action<long> onProgress = null);

        Stream UnderlyingStream();
    }

    public class AsyncStream : IAsyncStream
    {
        private const int BUFFER_SIZE = 16 * 1024;

        private readonly AsyncStream _inner;
        private readonly IEnvironmentWrapper _environment;
        private readonly Stream _stream;
        private readonly IDisposable _owner;
        private readonly object _writeLock = new object();
        private readonly byte[] _readBuffer;
        private int _readPosition;
        private int _readLength;
        private Task _lastWrite = Task.FromResult(0);
        private volatile bool _closed;

        /// <summary>A stream over an opened connection; owner (the TCP client) is disposed on Close.</summary>
        public AsyncStream(Stream stream, EndPoint localEndPoint, EndPoint remoteEndPoint, Uri remoteUri, IDisposable owner = null, IEnvironmentWrapper environment = null)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _owner = owner;
            _environment = environment;
            _readBuffer = new byte[BUFFER_SIZE];
            _localEndPoint = localEndPoint;
            _remoteEndPoint = remoteEndPoint;
            _remoteUri = remoteUri ?? PeerUri(remoteEndPoint);
        }

        /// <summary>A wrapper: every operation goes to the inner stream unless a subclass overrides it.</summary>
        public AsyncStream(IEnvironmentWrapper environment, AsyncStream inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _environment = environment;
        }

        private readonly Uri _remoteUri;
        private readonly EndPoint _localEndPoint;
        private readonly EndPoint _remoteEndPoint;

        public Uri RemoteUri => _inner != null ? _inner.RemoteUri : _remoteUri;

        public EndPoint LocalEndPoint => _inner != null ? _inner.LocalEndPoint : _localEndPoint;

        public EndPoint RemoteEndPoint => _inner != null ? _inner.RemoteEndPoint : _remoteEndPoint;

        public bool Closed => _inner != null ? _inner.Closed : _closed;

        public Stream UnderlyingStream() => _inner != null ? _inner.UnderlyingStream() : _stream;

        public void Close()
        {
            if (_inner != null)
            {
                _inner.Close();
                return;
            }
            if (_closed)
            {
                return;
            }
            _closed = true;
            try
            {
                _stream.Dispose();
            }
            catch (IOException)
            {
                // the peer may have gone already
            }
            _owner?.Dispose();
        }

        public virtual void Write(byte[] buffer, int offset, int length, Action onComplete, Action<Exception> onError)
        {
            if (_inner != null)
            {
                _inner.Write(buffer, offset, length, onComplete, onError);
                return;
            }
            if (!CheckUsable(onError))
            {
                return;
            }

            Task write;
            lock (_writeLock)
            {
                write = _lastWrite.ContinueWith(_ => _stream.WriteAsync(buffer, offset, length), TaskScheduler.Default).Unwrap();
                _lastWrite = write;
            }
            write.ContinueWith(t => Complete(t, onComplete, onError), TaskScheduler.Default);
        }

        public void Flush()
        {
            if (_inner != null)
            {
                _inner.Flush();
                return;
            }
            if (_closed)
            {
                return;
            }
            try
            {
                Task pending;
                lock (_writeLock)
                {
                    pending = _lastWrite;
                }
                pending.Wait();
                _stream.Flush();
            }
            catch (AggregateException)
            {
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Read(byte[] buffer, int offset, int count, Action<int> onComplete, Action<Exception> onError)
        {
            if (_inner != null)
            {
                _inner.Read(buffer, offset, count, onComplete, onError);
                return;
            }
            if (count == 0)
            {
                onComplete(0);
                return;
            }
            FillBuffer(eof =>
            {
                if (eof)
                {
                    onComplete(0);
                    return;
                }
                var n = Math.Min(count, _readLength - _readPosition);
                Buffer.BlockCopy(_readBuffer, _readPosition, buffer, offset, n);
                _readPosition += n;
                onComplete(n);
            }, onError);
        }

        public void ReadAll(byte[] buffer, int offset, int count, Action onComplete, Action<Exception> onError)
        {
            if (count <= 0)
            {
                onComplete();
                return;
            }
            Read(buffer, offset, count, n =>
            {
                if (n == 0)
                {
                    onError(ClosedByPeer());
                    return;
                }
                ReadAll(buffer, offset + n, count - n, onComplete, onError);
            }, onError);
        }

        public void ReadWhile(Func<byte, bool> predicate, Action onComplete, Action<Exception> onError)
        {
            if (_inner != null)
            {
                _inner.ReadWhile(predicate, onComplete, onError);
                return;
            }
            FillBuffer(eof =>
            {
                if (eof)
                {
                    onError(ClosedByPeer());
                    return;
                }
                bool more;
                try
                {
                    do
                    {
                        more = predicate(_readBuffer[_readPosition++]);
                    }
                    while (more && _readPosition < _readLength);
                }
                catch (Exception e)
                {
                    onError(e);
                    return;
                }
                if (more)
                {
                    ReadWhile(predicate, onComplete, onError);
                }
                else
                {
                    onComplete();
                }
            }, onError);
        }

        public void TransferTo(IAsyncStream destination, long count, Action onComplete, Action<Exception> onError, Action<long> onProgress = null)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }
            if (_inner != null)
            {
                _inner.TransferTo(destination, count, onComplete, onError, onProgress);
                return;
            }
            Transfer(destination, count, 0, onComplete, onError, onProgress);
        }

        private void Transfer(IAsyncStream destination, long remaining, long done, Action onComplete, Action<Exception> onError, Action<long> onProgress)
        {
            if (remaining <= 0)
            {
                onComplete();
                return;
            }
            FillBuffer(eof =>
            {
                if (eof)
                {
                    onError(ClosedByPeer());
                    return;
                }
                var n = (int)Math.Min(remaining, _readLength - _readPosition);
                var start = _readPosition;
                _readPosition += n;
                destination.Write(_readBuffer, start, n, () =>
                {
                    onProgress?.Invoke(done + n);
                    Transfer(destination, remaining - n, done + n, onComplete, onError, onProgress);
                }, onError);
            }, onError);
        }

        /// <summary>Calls onFilled(false) once buffered bytes are available, or onFilled(true) at the end of the stream.</summary>
        private void FillBuffer(Action<bool> onFilled, Action<Exception> onError)
        {
            if (_readPosition < _readLength)
            {
                onFilled(false);
                return;
            }
            if (!CheckUsable(onError))
            {
                return;
            }
            Task<int> read;
            try
            {
                read = _stream.ReadAsync(_readBuffer, 0, _readBuffer.Length);
            }
            catch (Exception e)
            {
                onError(e);
                return;
            }
            read.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    onError(Unwrap(t));
                    return;
                }
                _readPosition = 0;
                _readLength = t.Result;
                onFilled(t.Result == 0);
            }, TaskScheduler.Default);
        }

        private bool CheckUsable(Action<Exception> onError)
        {
            if (_closed || (_environment != null && _environment.HasShutdownStarted))
            {
                onError(new ObjectDisposedException(GetType().Name, "The stream is closed"));
                return false;
            }
            return true;
        }

        private static void Complete(Task task, Action onComplete, Action<Exception> onError)
        {
            if (task.IsFaulted || task.IsCanceled)
            {
                onError(Unwrap(task));
            }
            else
            {
                onComplete();
            }
        }

        private static Exception Unwrap(Task task)
        {
            if (task.IsCanceled)
            {
                return new OperationCanceledException();
            }
            var exception = task.Exception.GetBaseException();
            return exception;
        }

        /// <summary>tcp://address:port of the peer, e.g. tcp://[::ffff:127.0.0.1]:50000.</summary>
        private static Uri PeerUri(EndPoint endPoint)
        {
            if (!(endPoint is IPEndPoint ip))
            {
                return null;
            }
            var address = ip.Address.ToString().Replace("%", "%25");
            var host = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + address + "]" : address;
            return new Uri("tcp://" + host + ":" + ip.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/");
        }

        private static Exception ClosedByPeer()
            => new GeneralCommunicationException(CommunicationErrorType.RemoteHostClosedConnection, 502, new EndOfStreamException("The remote host closed the connection"));

        public override string ToString() => LocalEndPoint + " <-> " + RemoteEndPoint;
    }
}
