using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using System;
using System.Collections.Specialized;

namespace Proxy.SessionEstablishment.Parsing
{
    /// <summary>
    /// Reads HTTP headers from a stream asynchronously.
    /// </summary>
    public interface IHttpHeaderParser
    {
        void ParseRequestHeaders(AsyncStream stream, Action<IHttpRequestHeaders> onComplete, Action<Exception> onError);
        /// <summary>
        /// Reads response headers from the target stream.
        /// </summary>
        void ParseResponseHeaders(AsyncStream targetStream, Action<IHttpResponseHeaders> onComplete, Action<Exception> onError);
        /// <summary>
        /// Parses header text such as a virtual proxy's additional response headers.
        /// </summary>
        NameValueCollection Parse(string headerText, bool hasStartLine);
    }
}
