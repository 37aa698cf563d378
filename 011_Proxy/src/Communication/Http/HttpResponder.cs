using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using JetBrains.Annotations;
using Proxy.Communication.Cache;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Exceptions;
using Proxy.Localization;
using Proxy.Properties;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Proxy.Communication.Http
{
    /// <summary>
    /// Implementation of the IHttpResponder interface.
    /// </summary>
    public class HttpResponder : IHttpResponder
    {
        #region Fields

        /// <summary>
        /// Matches placeholders such as %%name%% on the logout page; the identifier is looked up as
        /// a resource key.
        /// </summary>
        private static readonly Regex _formRegex = new Regex(@"%%(?<identifier>\w+)%%");
        /// <summary>
        /// Marks a login URI that went through EncodeLoginUri, so DecodeLoginUri can tell encoded
        /// from plain values.
        /// </summary>
        private const string ENCODED_LOGIN_URI_PREFIX = "ENCODED:";

        #endregion

        #region Properties

        private readonly IConnectionDataValidator _connectionDataValidator;
        public string LogoutPageTemplate { get; set; }

        #endregion

        public HttpResponder(IConnectionDataValidator connectionDataValidator)
        {
            _connectionDataValidator = connectionDataValidator ?? throw new ArgumentNullException(nameof(connectionDataValidator));
        }

        /// <summary>
        /// Sends an ordinary server response back to the client. 
        /// </summary>
        /// <param name="connectionData">Connection data for this connection.</param>
        /// <param name="statusCode">Http status code for the response.</param>
        /// <param name="reasonPhrase">Http reason phrase for the response.</param>
        /// <param name="contentType">MIME type for the content.</param>
        /// <param name="content">Message body for the response.</param>
        /// <param name="onComplete">Action to perform when the sending is done.</param>
        /// <param name="onError">Action to perform if an error occurs.</param>
        public void SendResponse(
            IConnectionData connectionData,
            int statusCode,
            string reasonPhrase,
            string contentType,
            byte[] content,
            Action onComplete,
            Action<Exception> onError)
        {
            // Every locally generated response is marked no-cache and keeps the connection open; a
            // null body gives a Content-Length of 0.
            var headers = new HttpResponseHeaders
            {
                Code = statusCode.ToString(CultureInfo.InvariantCulture),
                Reason = reasonPhrase,
                ["Connection"] = "keep-alive",
                ["Content-Type"] = contentType,
                ["Content-Length"] = (content ?? new byte[0]).Length.ToString(CultureInfo.InvariantCulture),
                ["Cache-Control"] = "no-cache"
            };

            // Cookie, configured and cross-origin headers are added before the null stream check,
            // so the pending cookie is consumed even if nothing can be sent.
            headers.SetOrdinaryResponseHeaders(connectionData, _connectionDataValidator);

            if (connectionData.ClientStream == null)
            {
                onError(new Exception("Client stream was <null>, so no response could be sent; it was probably disposed"));
                return;
            }

            headers.WriteToStream(
                false,
                connectionData.ClientStream,
                () =>
                {
                    // With an empty or null body only the headers are written, and onComplete runs
                    // straight after them.
                    if (content != null && content.Length > 0)
                    {
                        connectionData.ClientStream.Write(content, 0, content.Length, onComplete, onError);
                    }
                    else
                    {
                        onComplete();
                    }
                },
                onError,
                true);
        }

        /// <summary>
        /// Sends a custom server error message back to the client. 
        /// </summary>
        /// <param name="connectionData">Connection data for this connection.</param>
        /// <param name="exception">Class containing a message and an error code to be sent back to the client.</param>
        /// <param name="onComplete">Action to perform when the sending is done.</param>
        /// <param name="onError">Action to perform if an error occurs.</param>
        /// <param name="errorPage">Optional base64 encoded locally stored error page</param>
        public void SendErrorResponse(IConnectionData connectionData, Exception exception, Action onComplete, Action<Exception> onError, string errorPage = null)
        {
            // Set default error code and no message.
            var errorCode = 500;
            // Stays null unless a message source is found; the page then falls back to the status
            // description.
            Func<string> lazyLocalizedMessage = null;

            // If the exception is an request handler exception extract the error code from it.
            var requestHandlerException = exception as RequestHandlerException;
            // A handler exception with code 0 keeps the default 500.
            if (requestHandlerException != null && requestHandlerException.HttpErrorCode != 0)
            {
                errorCode = requestHandlerException.HttpErrorCode;
            }
            // HttpException supplies the code only when the exception is not a handler exception.
            if (requestHandlerException == null && exception is HttpException httpException)
            {
                errorCode = httpException.GetHttpCode();
            }
            if (!string.IsNullOrEmpty(requestHandlerException?.Message))
            {
                lazyLocalizedMessage = requestHandlerException.LazyLocalizedMessage;
            }

            // A communication exception overrides both the code and the message chosen above.
            if (exception is GeneralCommunicationException generalCommunicationException)
            {
                switch (generalCommunicationException.CommunicationError)
                {
                    case CommunicationErrorType.HttpHeaderTooBig:
                        lazyLocalizedMessage = () => QPS.proxy_sessionestablishment_http_header_too_large;
                        break;
                    case CommunicationErrorType.MalformedHttpRequest:
                        lazyLocalizedMessage = () => QPS.proxy_malformed_http_request_header;
                        break;
                    case CommunicationErrorType.MalformedHttpResponse:
                        lazyLocalizedMessage = () => QPS.proxy_malformed_http_response_header;
                        break;
                    case CommunicationErrorType.WebSocketVersionNotSupported:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_bad_version;
                        break;
                    case CommunicationErrorType.WebSocketKeyNotSupported:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_bad_response_key;
                        break;
                    case CommunicationErrorType.WebSocketClosed:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_close;
                        break;
                    case CommunicationErrorType.WebSocketNotAccepted:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_connection_not_accepted;
                        break;
                    case CommunicationErrorType.WebSocketNotMasked:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_no_mask;
                        break;
                    case CommunicationErrorType.WebSocketProtocolViolationClosed:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_read_on_closed;
                        break;
                    case CommunicationErrorType.WebSocketRsvNot0:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_rsv_set;
                        break;
                    case CommunicationErrorType.WebSocketProtocolViolationSendingOnClosed:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_send_on_closed;
                        break;
                    case CommunicationErrorType.WebSocketProtocolViolationUnexpectedMask:
                        lazyLocalizedMessage = () => QPS.proxy_communication_websocketprotocol_unexpected_mask;
                        break;
                    // These types keep whatever message was picked earlier, usually none.
                    case CommunicationErrorType.WebSocketUnknownOpcode:
                    case CommunicationErrorType.RemoteHostClosedConnection:
                    case CommunicationErrorType.Timeout:
                    case CommunicationErrorType.Unknown:
                        break;
                    default:
                        // A new enum value without a case here throws instead of silently sending
                        // a page without a message.
                        throw new ArgumentOutOfRangeException(nameof(exception),
                            "Unknown communication error type");
                }
                errorCode = generalCommunicationException.HttpErrorCode;
            }

            SendErrorResponse(connectionData, errorCode, lazyLocalizedMessage, onComplete, onError, errorPage);
        }

        /// <summary>
        /// Returns an error page from local disk, or returns a default error page.
        /// </summary>
        /// <param name="errorCode">error code to display on page</param>
        /// <param name="lazyLocalizedMessage">string to display on page</param>
        /// <param name="errorPage">Optional base64 encoded locally stored error page</param>
        /// <param name="errorMessage">out variable that returns the localized message string</param>
        public string GetErrorPage(int errorCode, Func<string> lazyLocalizedMessage, out string errorMessage, string errorPage = null)
        {
            // Code 0 keeps this 500 description while the page still shows code 0.
            string errorCodeDescription = QPS.proxy_communication_http_reason_phrase_500;

            switch (errorCode)
            {
                case 200:
                    errorCodeDescription = QPS.proxy_communication_http_reason_phrase_200;
                    break;
                case 400:
                    errorCodeDescription = QPS.proxy_communication_http_reason_phrase_400;
                    break;
                case 403:
                    errorCodeDescription = QPS.proxy_communication_http_reason_phrase_403;
                    break;
                case 404:
                    errorCodeDescription = QPS.proxy_communication_http_reason_phrase_404;
                    break;
                case 405:
                    errorCodeDescription = QPS.proxy_communication_http_reason_phrase_405;
                    break;
                case 500:
                    errorCodeDescription = QPS.proxy_communication_http_reason_phrase_500;
                    break;
                case 0:
                    break;
                // 401 and 402 have no localized phrase and share the generic "Http code: N" text.
                case 401:
                case 402:
                default:
                    errorCodeDescription = Format.AsInvariant($@"Http code: {errorCode}");
                    break;
            }

            // Encoded because the text is placed into HTML; the same string also becomes the
            // reason phrase.
            errorCodeDescription = HttpUtility.HtmlEncode(errorCodeDescription);

            errorMessage = errorCodeDescription;
            if (lazyLocalizedMessage != null)
            {
                errorMessage = HttpUtility.HtmlEncode(lazyLocalizedMessage());
            }

            // A non-empty errorPage must be base64 UTF-8; invalid base64 throws FormatException
            // here.
            var errorPageTemplate = GetErrorPageTemplate(!string.IsNullOrEmpty(errorPage) ? Encoding.UTF8.GetString(Convert.FromBase64String(errorPage)) : Resources.ErrorPageTemplate);
            // Template slots after conversion: 0 code, 1 description, 2 message, 3 help URL base,
            // 4 support message.
            return string.Format(CultureInfo.InvariantCulture, errorPageTemplate, errorCode, errorCodeDescription, errorMessage, ConfigurationManager.AppSettings["helpUrlBase"], QPS.proxy_communication_http_supportmessage);
        }

        private static string GetErrorPageTemplate(string errorPageTemplate)
        {
            // Templates use [n] as placeholders so that literal braces, as in CSS or scripts,
            // survive string.Format: "{" becomes "{{" and "[0]" becomes "{0}". A literal square
            // bracket in a template is therefore read as a placeholder.
            return errorPageTemplate.Replace("{", "{{").Replace("}", "}}").Replace("[", "{").Replace("]", "}");
        }

        /// <summary>
        /// Sends a custom server error message back to the client. 
        /// </summary>
        /// <param name="connectionData">Connection data for this connection.</param>
        /// <param name="errorCode">Error code to be sent to the client.</param>
        /// <param name="lazyLocalizedMessage">Message to be sent to the client.</param>
        /// <param name="onComplete">Action to perform when the sending is done.</param>
        /// <param name="onError">Action to perform if an error occurs.</param>
        /// <param name="errorPage">Optional base64 encoded locally stored error page</param>
        public void SendErrorResponse(IConnectionData connectionData, int errorCode, Func<string> lazyLocalizedMessage, Action onComplete, Action<Exception> onError, string errorPage = null)
        {
            // Set the language on the calling thread.
            connectionData.Request?.Headers.SetUICultureInfoOnThread();
            // The reason phrase is the encoded message, or the code description when no message
            // exists.
            var message = GetErrorPage(errorCode, lazyLocalizedMessage, out var reasonPhrase, errorPage);
            SendResponse(
                connectionData,
                errorCode,
                reasonPhrase,
                "text/html",
                Encoding.UTF8.GetBytes(message),
                onComplete,
                onError);
        }

        /// <summary>
        /// Sends a custom server logout response back to the client. 
        /// </summary>
        /// <param name="connectionData">Connection data for this connection.</param>
        /// <param name="onComplete">Action to perform when the sending is done.</param>
        /// <param name="onError">Action to perform if an error occurs.</param>
        /// <param name="logoutPage">Optional base64 encoded locally stored logout page</param>
        public void SendLogoutResponse(IConnectionData connectionData, Action onComplete, Action<Exception> onError, string logoutPage)
        {
            // Set the language on the calling thread.
            connectionData.Request?.Headers.SetUICultureInfoOnThread();

            // Without a resolvable target URI the client receives a 400 page instead of the logout
            // page.
            if (_connectionDataValidator.TryGetTargetUri(connectionData, out string targetUri))
            {
                var message = GetLogoutPage(connectionData, logoutPage, targetUri);

                SendResponse(
                    connectionData,
                    200,
                    QPS.proxy_communication_http_reason_phrase_200,
                    "text/html",
                    Encoding.UTF8.GetBytes(message),
                    onComplete,
                    onError);
            }
            else
            {
                // No custom error page is passed, so the built-in template is always used here.
                SendErrorResponse(connectionData, 400, () => QPS.proxy_communication_http_reason_phrase_400,
                    onComplete, onError);
            }
        }

        private static string GetLogoutPage([NotNull] IConnectionData connectionData, string logoutPage = null, string targetUri = null)
        {
            // A non-empty logoutPage must be base64 UTF-8 text; otherwise the built-in page is
            // used.
            var formatedLogoutPage = !string.IsNullOrEmpty(logoutPage)
                ? Encoding.UTF8.GetString(Convert.FromBase64String(logoutPage))
                : Resources.LoggedOutPage;

            var formatedPage = ReplaceTargetUriOnPage(formatedLogoutPage, connectionData, targetUri);

            // Target URI placeholders are replaced first, so only the remaining %%identifier%%
            // tokens get translated.
            return _formRegex.Replace(formatedPage, TranslateFormElement);
        }

        private static string TranslateFormElement(Match match)
        {
            var identifier = match.Groups[@"identifier"].Value;
            // An unknown key leaves the placeholder in the page unchanged, not removed.
            return QPS.ResourceManager.GetString(identifier) ?? $"%%{identifier}%%";
        }

        private static string ReplaceTargetUriOnPage(string page, [NotNull] IConnectionData connectionData, string targetUri = null)
        {
            if (string.IsNullOrEmpty(targetUri))
            {
                // An empty target falls back to the hub URI built from the current request.
                targetUri = connectionData.Request.CreateUri("hub", true).ToString();
            }
            var encodedTargetUri = EncodeLoginUri(targetUri);
            // Scheme, host and port come from the target URI; path and query are replaced by the
            // logout endpoint of the virtual proxy prefix.
            var uriBuilder = new UriBuilder(targetUri)
            {
                Path = $@"{connectionData.VirtualProxy.Settings.Prefix}/qps/logout",
                Query = @"targetUri=" + encodedTargetUri
            };
            targetUri = uriBuilder.Uri.ToString();
            return page.Replace("%%target_uri%%", targetUri).Replace(@"%%login_uri%%", encodedTargetUri);
        }

        /// <summary>
        /// helper to encode loginuri when updating
        /// </summary>
        /// <param name="loginUri">uri to be encoded</param>
        /// <returns>encoded uri</returns>
        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings", Justification = "The return type clearly state it is a string")]
        public static string EncodeLoginUri(string loginUri)
        {
            // HTML-encoded first, then URL-encoded; DecodeLoginUri reverses these steps in the
            // opposite order after removing the prefix.
            return ENCODED_LOGIN_URI_PREFIX + HttpUtility.UrlEncode(HttpUtility.HtmlEncode(loginUri));
        }

        /// <summary>
        /// helper to decode loginuri after updating
        /// </summary>
        /// <param name="loginUri">uri to be decoded</param>
        /// <returns>decoded uri</returns>
        [SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings", Justification = "The return type clearly state it is a string")]
        public static string DecodeLoginUri(string loginUri)
        {
            // Values without the prefix are returned unchanged, so decoding plain input does
            // nothing.
            if (!IsLoginUriEncoded(loginUri))
                return loginUri;

            return HttpUtility.UrlDecode(HttpUtility.HtmlDecode(loginUri.Substring(ENCODED_LOGIN_URI_PREFIX.Length))).Replace("�", "?");
        }

        public static bool IsLoginUriEncoded(string loginUri)
        {
            // Ordinal comparison; a null argument throws NullReferenceException.
            return loginUri.StartsWith(ENCODED_LOGIN_URI_PREFIX, StringComparison.Ordinal);
        }
    }
}
