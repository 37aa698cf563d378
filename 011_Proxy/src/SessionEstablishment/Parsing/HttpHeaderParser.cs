/*
 * Reads request and response headers from an async stream, building a fresh header parser through
 * the factory on every call. The parser's limits come from the proxy service settings, which are
 * read again each time, so the next parse reflects their current values without rebuilding this
 * object.
 */
using System;
using System.Collections.Specialized;
using Proxy.Domain.Model;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Proxy.Settings;

namespace Proxy.SessionEstablishment.Parsing
{
    public class HttpHeaderParser : IHttpHeaderParser
    {
        private readonly IProxyConfiguration _configuration;
        private readonly Func<ParseHeaderConfig, IHeaderParser> _newHeaderParser;

        public HttpHeaderParser(IProxyConfiguration configuration, Func<ParseHeaderConfig, IHeaderParser> newHeaderParser)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));
            if (newHeaderParser == null)
                throw new ArgumentNullException(nameof(newHeaderParser));
            _configuration = configuration;
            _newHeaderParser = newHeaderParser;
        }

        public void ParseRequestHeaders(AsyncStream stream, Action<IHttpRequestHeaders> onComplete,
            Action<Exception> onError)
        {
            NewHeaderParser().ParseRequestHeaders(stream, onComplete, onError);
        }

        private ParseHeaderConfig FetchConfig()
        {
            // Settings are looked up on every call rather than cached. The keep-alive timeout is
            // stored in seconds and converted here, e.g. 30 seconds becomes 30000 ms.
            ProxyServiceSettings serviceSettings = _configuration.ProxySettings.ProxyService.Settings;
            return new ParseHeaderConfig
            {
                KeepAliveTimeoutMilliseconds = serviceSettings.KeepAliveTimeoutSeconds * 1000,
                MaxHeaderLines = serviceSettings.MaxHeaderLines,
                MaxHeaderSizeBytes = serviceSettings.MaxHeaderSizeBytes
            };
        }

        private IHeaderParser NewHeaderParser()
        {
            return _newHeaderParser(FetchConfig());
        }

        public void ParseResponseHeaders(AsyncStream targetStream, Action<IHttpResponseHeaders> onComplete,
            Action<Exception> onError)
        {
            NewHeaderParser().ParseResponseHeaders(targetStream, onComplete, onError);
        }
    
        /// <summary>
        /// Unlike the stream methods, this parses header text that is already in hand,
        /// synchronously, and uses no factory-built parser.
        /// </summary>
        public NameValueCollection Parse(string headerText, bool hasStartLine)
        {
            return HeaderText.Parse(headerText, hasStartLine);
        }
    }
}
