// Stand-in for the maker's shared framework: a WebSocket end (RFC 6455) over an AsyncStream that
// reads and sends one frame at a time, masking as its role requires.
using System;
using System.Net;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Log;

namespace Garvovex.Sense.Communication.Communication.WebSocketProtocol
{
    public interface IWebSocket
    {
        EndPoint LocalEndPoint { get; }

        EndPoint RemoteEndPoint { get; }

        bool CloseSent { get; }

        bool CloseReceived { get; }

        /// <summary>A proxy end relays Close and Ping frames instead of answering them itself.</summary>
        bool IsProxy { get; }

        /// <summary>Raised with WebSocketEventArgs for every frame read.</summary>
        event EventHandler FrameRead;

        /// <summary>Raised with WebSocketEventArgs just before a frame is written.</summary>
        event EventHandler AboutToSendFrame;

        /// <summary>Raised with WebSocketEventArgs once a frame has been written.</summary>
        event EventHandler FrameSent;

        /// <summary>Reads the next frame; reading after a Close frame was read is an error.</summary>
        void Read(Action<Frame> onFrame, Action<Exception> onError);

        /// <summary>Sends a frame; sending after a Close frame was sent is an error.</summary>
        void Send(Frame frame, Action onComplete, Action<Exception> onError);

        /// <summary>Sends a Close frame unless one was sent already; a failure to send is not reported.</summary>
        void SendClose(WebSocketCloseCode closeCode);

        /// <summary>Completes the opening handshake of the upgrade request this end received.</summary>
        void SendHandshakeResponse(IHttpRequestHeaders requestHeaders, Action onComplete, Action<Exception> onError);
    }

    public class WebSocket : IWebSocket
    {
        private const long MAX_PAYLOAD = 256L * 1024 * 1024;

        private readonly IAsyncStream _stream;
        private readonly bool _isClient;
        private readonly ParseHeaderConfig _parseHeaderConfig;
        private readonly ICommLogManager _commLog;
        private readonly Func<ParseHeaderConfig, IWebSocketHandshake> _newHandshake;
        private readonly object _closeLock = new object();
        private volatile bool _closeSent;
        private volatile bool _closeReceived;

        public WebSocket(WebSocketConfiguration configuration, ICommLogManager commLogManager, Func<ParseHeaderConfig, IWebSocketHandshake> newHandshake)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            _stream = configuration.Stream;
            _isClient = configuration.IsClient;
            _parseHeaderConfig = configuration.ParseHeaderConfig;
            _commLog = commLogManager;
            _newHandshake = newHandshake ?? (config => new WebSocketHandshake(config));
        }

        public virtual bool IsProxy => false;

        public EndPoint LocalEndPoint => _stream.LocalEndPoint;

        public EndPoint RemoteEndPoint => _stream.RemoteEndPoint;

        public bool CloseSent => _closeSent;

        public bool CloseReceived => _closeReceived;

        public event EventHandler FrameRead;

        public event EventHandler AboutToSendFrame;

        public event EventHandler FrameSent;

        public void SendHandshakeResponse(IHttpRequestHeaders requestHeaders, Action onComplete, Action<Exception> onError)
        {
            _newHandshake(_parseHeaderConfig).SendResponse(_stream, requestHeaders, onComplete, onError);
        }

        public void Read(Action<Frame> onFrame, Action<Exception> onError)
        {
            if (_closeReceived)
            {
                onError(Violation(CommunicationErrorType.WebSocketProtocolViolationClosed));
                return;
            }
            var head = new byte[2];
            _stream.ReadAll(head, 0, 2, () =>
            {
                var final = (head[0] & 0x80) != 0;
                var rsv = (byte)((head[0] >> 4) & 0x7);
                var opcode = (WebSocketOpcode)(head[0] & 0x0F);
                var masked = (head[1] & 0x80) != 0;
                var length7 = head[1] & 0x7F;

                if (!Enum.IsDefined(typeof(WebSocketOpcode), opcode))
                {
                    onError(Violation(CommunicationErrorType.WebSocketUnknownOpcode));
                    return;
                }
                // A server takes only masked frames, a client only unmasked ones (RFC 6455 5.1).
                if (!_isClient && !masked)
                {
                    onError(Violation(CommunicationErrorType.WebSocketNotMasked));
                    return;
                }
                if (_isClient && masked)
                {
                    onError(Violation(CommunicationErrorType.WebSocketProtocolViolationUnexpectedMask));
                    return;
                }

                var extendedLength = length7 == 126 ? 2 : length7 == 127 ? 8 : 0;
                var rest = new byte[extendedLength + (masked ? 4 : 0)];
                _stream.ReadAll(rest, 0, rest.Length, () =>
                {
                    long length = length7;
                    if (extendedLength > 0)
                    {
                        length = 0;
                        for (var i = 0; i < extendedLength; i++)
                        {
                            length = (length << 8) | rest[i];
                        }
                    }
                    if (length < 0 || length > MAX_PAYLOAD)
                    {
                        onError(Violation(CommunicationErrorType.Unknown));
                        return;
                    }
                    byte[] mask = null;
                    if (masked)
                    {
                        mask = new byte[4];
                        Buffer.BlockCopy(rest, extendedLength, mask, 0, 4);
                    }
                    var payload = new byte[length];
                    _stream.ReadAll(payload, 0, payload.Length, () =>
                    {
                        if (mask != null)
                        {
                            Frame.ApplyMask(payload, 0, payload.Length, mask);
                        }
                        var frame = new Frame(opcode, !final, payload, mask) { Rsv = rsv };
                        OnFrameRead(frame, onFrame, onError);
                    }, onError);
                }, onError);
            }, onError);
        }

        private void OnFrameRead(Frame frame, Action<Frame> onFrame, Action<Exception> onError)
        {
            if (frame.Opcode == WebSocketOpcode.Close)
            {
                _closeReceived = true;
            }
            Trace("read", frame);
            FrameRead?.Invoke(this, new WebSocketEventArgs(frame));

            if (!IsProxy)
            {
                // An end point answers control frames itself: a Pong for a Ping, and a Close for a Close.
                if (frame.Opcode == WebSocketOpcode.Ping)
                {
                    Send(new Frame(WebSocketOpcode.Pong, false, frame.Payload), () => { }, e => { });
                }
                else if (frame.Opcode == WebSocketOpcode.Close && !_closeSent)
                {
                    SendClose(frame.CloseCode ?? WebSocketCloseCode.NormalClosure);
                }
            }
            onFrame(frame);
        }

        public void Send(Frame frame, Action onComplete, Action<Exception> onError)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));
            lock (_closeLock)
            {
                if (_closeSent)
                {
                    onError(Violation(CommunicationErrorType.WebSocketProtocolViolationSendingOnClosed));
                    return;
                }
                if (frame.Opcode == WebSocketOpcode.Close)
                {
                    _closeSent = true;
                }
            }
            var args = new WebSocketEventArgs(frame);
            AboutToSendFrame?.Invoke(this, args);
            byte[] bytes;
            try
            {
                bytes = frame.ToBytes(_isClient);
            }
            catch (Exception e)
            {
                onError(e);
                return;
            }
            _stream.Write(bytes, 0, bytes.Length, () =>
            {
                Trace("sent", frame);
                FrameSent?.Invoke(this, args);
                onComplete();
            }, onError);
        }

        public void SendClose(WebSocketCloseCode closeCode)
        {
            lock (_closeLock)
            {
                if (_closeSent)
                {
                    return;
                }
            }
            Send(Frame.CloseFrame(closeCode), () => { }, e => { });
        }

        private void Trace(string action, Frame frame)
        {
            if (_commLog != null && _commLog.IsEnabled)
            {
                _commLog.Log("WebSocket " + LocalEndPoint + " <-> " + RemoteEndPoint + " " + action + " " + frame.TraceString(false, true));
            }
        }

        private static GeneralCommunicationException Violation(CommunicationErrorType type)
            => new GeneralCommunicationException(type, 400);
    }
}
