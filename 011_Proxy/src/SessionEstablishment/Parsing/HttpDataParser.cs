/*
 * Reads the HTTP request headers from the client stream asynchronously. It then resolves the
 * request URL, attaches the matching virtual proxy and its session cookie name, and checks host
 * and forwarding before choosing the outcome. Results are reported only through the onComplete and
 * onError callbacks given to Parse, and these run inside the header parser's own callbacks. Every
 * error path sets the connection state to Closed before onError is called. A null header set also
 * closes the connection, but it is reported through onComplete, not onError.
 */
using System;
using System.Globalization;
using Garvovex.Sense.Common;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Exceptions;
using Proxy.Localization;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Logging;
using Proxy.Settings;

namespace Proxy.SessionEstablishment.Parsing
{
    public class HttpDataParser : IHttpDataParser
    {
        private readonly IHttpHeaderParser _httpHeaderParser;
        private readonly IUrlParser _urlParser;
        private readonly IRedirectionHandler _redirectionHandler;
        private readonly IVirtualProxyRepository _virtualProxyRepository;
        private readonly IConnectionDataValidator _connectionDataValidator;

        public HttpDataParser(IHttpHeaderParser httpHeaderParser, IUrlParser urlParser,
            IRedirectionHandler redirectionHandler, IQSLogManager logManager,
            IVirtualProxyRepository virtualProxyRepository, IConnectionDataValidator connectionDataValidator)
        {
            if (logManager == null) throw new ArgumentNullException(nameof(logManager));
            _httpHeaderParser = httpHeaderParser ?? throw new ArgumentNullException(nameof(httpHeaderParser));
            _urlParser = urlParser ?? throw new ArgumentNullException(nameof(urlParser));
            _redirectionHandler = redirectionHandler ?? throw new ArgumentNullException(nameof(redirectionHandler));
            _virtualProxyRepository = virtualProxyRepository ??
                                      throw new ArgumentNullException(nameof(virtualProxyRepository));
            _connectionDataValidator = connectionDataValidator ??
                                       throw new ArgumentNullException(nameof(connectionDataValidator));
        }

        /// <summary>
        /// Parses the URL.
        /// </summary>
        /// <param name="connectionData">A <see cref="ConnectionData"/> object.</param>
        /// <param name="onComplete">The action to execute on completed parsing.</param>
        /// <param name="onError">The Action to execute on error while parsing.</param>
        public void Parse(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            // All three arguments are checked up front, so a null callback fails synchronously
            // instead of inside the asynchronous header callback.
            if (connectionData == null) throw new ArgumentNullException(nameof(connectionData));
            if (onComplete == null) throw new ArgumentNullException(nameof(onComplete));
            if (onError == null) throw new ArgumentNullException(nameof(onError));

            _httpHeaderParser.ParseRequestHeaders(connectionData.ClientStream, headers =>
                {
                    // A null header set ends the request without an error: the connection is
                    // marked Closed and onComplete is called, so after onComplete the State shows
                    // whether there is a request left to handle.
                    if (headers is null)
                    {
                        connectionData.State = ConnectionState.Closed;
                        onComplete();
                        return;
                    }
                    var urlParserResult = _urlParser.ParseUri(connectionData, headers);
                    // For UnmatchedContentSecurityPolicy the virtual proxy and cookie name are not
                    // set, yet the host and forwarding checks below still run; that result then
                    // falls to the default branch and fails with 404.
                    if (urlParserResult != UrlParserResult.UnmatchedContentSecurityPolicy)
                    {
                        SetVirtualProxyFields(connectionData);
                    }

                    // CheckForwarding runs only when CheckHost passes. Both checks come before the
                    // switch, so a redirect is never sent for a rejected host; a rejection is
                    // reported as ForbiddenHost with status 400.
                    if (!_connectionDataValidator.CheckHost(connectionData) || !_connectionDataValidator.CheckForwarding(connectionData))
                    {
                        connectionData.State = ConnectionState.Closed;
                        onError(new GeneralCommunicationException(CommunicationErrorType.ForbiddenHost, 400));
                    }
                    else
                    {
                        switch (urlParserResult)
                        {
                            // The redirect handler receives both callbacks and decides when
                            // onComplete or onError runs.
                            case UrlParserResult.RedirectToCorrectUrlFormat:
                                _redirectionHandler.SendPermanentRedirect(connectionData, onComplete, onError);
                                break;
                            case UrlParserResult.Success:
                                onComplete();
                                break;
                            default:
                                connectionData.State = ConnectionState.Closed;
                                // The message is passed as a delegate, so the localized text is
                                // formatted only when it is read.
                                onError(new UrlParserException(
                                    () => string.Format(CultureInfo.InvariantCulture,
                                        QPS.proxy_sessionestablishment_parsing_unknown_url), 404, null));
                                break;
                        }
                    }
                },
                e =>
                {
                    // Failures while reading headers are passed on unchanged after the connection
                    // is closed.
                    connectionData.State = ConnectionState.Closed;
                    onError(e);
                });
        }

        private void SetVirtualProxyFields(IConnectionData connectionData)
        {
            connectionData.VirtualProxy = _virtualProxyRepository
                .GetProxyFromPrefix(connectionData.Request.ProxyPrefix);
            // The cookie name is read from connectionData only after VirtualProxy has been
            // assigned on it above.
            connectionData.Request
                .SessionCookieName = connectionData.GetSessionCookieName();
        }
    }
}
