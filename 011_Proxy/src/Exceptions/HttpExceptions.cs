/*
 * Defines the exceptions raised while handling proxied requests. Each subclass of
 * RequestHandlerException carries an HTTP status code and a message delegate alongside the usual
 * inner exception. Every constructor that takes a message passes it to the RequestHandlerException
 * constructor. That constructor invokes the delegate once to fill the base Exception message and
 * keeps it for later Message and ToString calls. Serialization stores the evaluated text instead
 * of the delegate, and the deserializing constructor wraps that text in a new delegate, so a
 * round-tripped exception reports the same message and status code.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

using Proxy.Core.Connection;
using Proxy.Localization;

using Garvovex.Sense.Common.Communication.SAML;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Proxy.Exceptions
{
    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class ConnectionNotEstablishedException : RequestHandlerException
    {
        public ConnectionNotEstablishedException() : base()
        { }

        /// <summary>
        /// The format call sits inside the delegate, but the base constructor invokes it at once,
        /// so connectionData and its Request must be non-null here or a NullReferenceException
        /// escapes this constructor; the status is always 404.
        /// </summary>
        public ConnectionNotEstablishedException(IConnectionData connectionData, Exception innerException)
            : base(() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_communication_httpchannel_could_not_establish_connection, ProxyUrlSubpathExtensions.ToUserString(connectionData.Request.ProxySubpath)), 404, innerException)
        { }

        protected ConnectionNotEstablishedException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        { }
    }

    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class AuthenticationHandlerException : RequestHandlerException
    {
        public AuthenticationHandlerException() : base()
        { }

        public AuthenticationHandlerException(Func<string> message, Exception exception)
            : base(message, 500, exception)
        { }

        public AuthenticationHandlerException(Func<string> message, int httpErrorCode = 500, Exception exception = null)
            : base(message, httpErrorCode, exception)
        { }

        protected AuthenticationHandlerException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        { }
    }

    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class LoadBalancingHandlerException : RequestHandlerException
    {
        public LoadBalancingHandlerException() : base()
        { }

        public LoadBalancingHandlerException(Func<string> message, Exception exception)
            : base(message, 500, exception)
        { }

        public LoadBalancingHandlerException(Func<string> message, int httpErrorCode = 500, Exception exception = null)
            : base(message, httpErrorCode, exception)
        { }

        protected LoadBalancingHandlerException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        { }
    }

    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class UrlParserException : RequestHandlerException
    {
        public UrlParserException() : base()
        { }

        /// <summary>
        /// Unlike the sibling classes, this overload passes no code, so it resolves to the base
        /// two-argument constructor and yields 500, while the overload below defaults to 404.
        /// </summary>
        public UrlParserException(Func<string> message, Exception exception)
            : base(message, exception)
        { }

        public UrlParserException(Func<string> message, int httpErrorCode = 404, Exception exception = null)
            : base(message, httpErrorCode, exception)
        { }

        protected UrlParserException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        { }
    }

    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class VirtualProxyRepositoryException : RequestHandlerException
    {
        public VirtualProxyRepositoryException() : base()
        { }

        public VirtualProxyRepositoryException(Func<string> message, Exception exception)
            : base(message, 500, exception)
        { }

        public VirtualProxyRepositoryException(Func<string> message, int httpErrorCode = 500, Exception exception = null)
            : base(message, httpErrorCode, exception)
        { }

        protected VirtualProxyRepositoryException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        { }
    }

    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class RequestHandlerException : Exception
    {
        /// <summary>
        /// Status code to answer with; it is 0 only after the parameterless constructor, or after
        /// deserializing data in which no code was written.
        /// </summary>
        public int HttpErrorCode { get; private set; }
        /// <summary>
        /// Kept so the text can be produced again on each Message or ToString call rather than only
        /// at construction.
        /// </summary>
        public Func<string> LazyLocalizedMessage { get; private set; }

        /// <summary>
        /// HttpErrorCode stays 0 here, and ToString yields just the type name and a colon, e.g.
        /// "AuthenticationHandlerException: ".
        /// </summary>
        public RequestHandlerException()
        {
            LazyLocalizedMessage = () => "";
        }

        public RequestHandlerException(Func<string> lazyLocalizedMessage)
            : this(lazyLocalizedMessage, 500)
        { }

        public RequestHandlerException(Func<string> lazyLocalizedMessage, Exception exception)
            : this(lazyLocalizedMessage, 500, exception)
        { }

        /// <summary>
        /// The delegate is invoked once right here to set the base Exception message, so a null
        /// delegate throws before the object exists.
        /// </summary>
        public RequestHandlerException(Func<string> lazyLocalizedMessage, int httpErrorCode = 500, Exception exception = null)
            : base(lazyLocalizedMessage.Invoke(), exception)
        {
            HttpErrorCode = httpErrorCode;
            LazyLocalizedMessage = lazyLocalizedMessage;
        }

        /// <summary>
        /// The fields written by GetObjectData are read back here; when the message text is absent,
        /// the base message is used. HttpErrorCode stays 0 when it was not written.
        /// </summary>
        protected RequestHandlerException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        {
            string message = null;
            foreach (SerializationEntry entry in info)
            {
                // The type check skips an entry of this name that holds a non-int value instead of
                // failing on the cast.
                if (entry.Name == "HttpErrorCode" && entry.Value is int)
                    HttpErrorCode = (int)entry.Value;
                else if (entry.Name == "LazyLocalizedMessage")
                    message = entry.Value as string;
            }
            if (message == null)
                message = base.Message;
            // The lambda captures the restored text, so after deserialization it always returns
            // that fixed string.
            LazyLocalizedMessage = () => message;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            // Skipping 0 keeps the parameterless case out of the stream; the deserializing
            // constructor then leaves the code at its default of 0, which matches.
            if (HttpErrorCode != 0)
                info.AddValue("HttpErrorCode", HttpErrorCode);
            // The message text is stored rather than the delegate, whose target may not be
            // serializable.
            info.AddValue("LazyLocalizedMessage", LazyLocalizedMessage.Invoke());

        }

        /// <summary>
        /// Message is redirected to ToString, so it always starts with the concrete type name, e.g.
        /// "UrlParserException: text"; neither one includes the stack trace or inner exception.
        /// </summary>
        public override string Message { get { return ToString(); } }

        public override string ToString()
        {
            return GetType().Name + ": " + LazyLocalizedMessage.Invoke();
        }
    }

    [Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
    public class CommunicationHandlerException : RequestHandlerException
    {
        public CommunicationHandlerException() : base()
        { }

        public CommunicationHandlerException(Func<string> message, Exception exception)
            : base(message, 500, exception)
        { }

        public CommunicationHandlerException(Func<string> message, int httpErrorCode = 500, Exception exception = null)
            : base(message, httpErrorCode, exception)
        { }

        protected CommunicationHandlerException(SerializationInfo info, StreamingContext streamingContext) : base(info, streamingContext)
        { }
    }

}
