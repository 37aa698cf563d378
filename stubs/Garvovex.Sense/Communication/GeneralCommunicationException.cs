// Stand-in for the maker's shared framework: the error raised by the proxy's communication stack
// (header parsing, WebSocket frames, connections), with the HTTP status the proxy answers with.
using System;

namespace Garvovex.Sense.Communication.Communication
{
    public enum CommunicationErrorType
    {
        Unknown,
        Timeout,
        RemoteHostClosedConnection,
        ForbiddenHost,
        HttpHeaderTooBig,
        MalformedHttpRequest,
        MalformedHttpResponse,
        WebSocketVersionNotSupported,
        WebSocketKeyNotSupported,
        WebSocketClosed,
        WebSocketNotAccepted,
        WebSocketNotMasked,
        WebSocketProtocolViolationClosed,
        WebSocketRsvNot0,
        WebSocketProtocolViolationSendingOnClosed,
        WebSocketProtocolViolationUnexpectedMask,
        WebSocketUnknownOpcode
    }

    [Serializable]
    public class GeneralCommunicationException : Exception
    {
        public GeneralCommunicationException(CommunicationErrorType communicationError, int httpErrorCode, Exception innerException = null)
            : base("Communication error: " + communicationError, innerException)
        {
            CommunicationError = communicationError;
            HttpErrorCode = httpErrorCode;
        }

        public CommunicationErrorType CommunicationError { get; }

        public int HttpErrorCode { get; }
    }
}
