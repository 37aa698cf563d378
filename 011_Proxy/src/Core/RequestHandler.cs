/*
 * Dispatches each request parsed from a proxy client connection to the right handler, then waits
 * for the next request on the same connection. HandleIncomingConnection starts a parse, and the
 * parse callback checks the connection state, rejects unknown routes, and picks one of four paths:
 * SAML logout response, bot channel forwarding, session establishment, or API/preflight handling.
 * Session establishment and the other-request path are given OnRequestCompleted as their
 * completion callback. While the connection stays Open, that callback calls ParseHeaders again, so
 * a keep-alive connection is served by a chain of callbacks; any other state disposes the
 * connection. Failures detected here go to the caller's onError callback.
 */
using Garvovex.Sense.Logging;
using Proxy.Api;
using Proxy.Communication;
using Proxy.Communication.Http;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Exceptions;
using Proxy.SessionEstablishment;
using Proxy.SessionEstablishment.Authentication;
using Proxy.SessionEstablishment.Parsing;
using Proxy.Settings;
using Proxy.Util;
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.Proxy;
using ComponentSpace.SAML2.Protocols;
using Proxy.BotChannel;
using GarvovexSenseLocalizations = Proxy.Localization.QPS;

namespace Proxy.Core
{
	public class RequestHandler : IRequestHandler
	{
		/// <summary>
		/// Receives per-connection debug, error and warning entries; _systemLog below is used only
		/// for an unmatched SAML logout response.
		/// </summary>
		private readonly IQSLog _auditLog;
		private readonly IQSLog _systemLog;
		private readonly IAuthenticationHandler _authenticationHandler;
		private readonly ICommunicationHandler _communicationHandler;
		private readonly ICorsHandler _corsHandler;
		private readonly IHttpDataParser _httpDataParser;
		private readonly IConnectionDataValidator _connectionDataValidator;
		private readonly IQpsApiHandler _qpsApiHandler;
		private readonly IRedirectionHandler _redirectionHandler;
		private readonly IHttpResponder _httpResponder;
		private readonly IProxyConfiguration _proxyConfiguration;
		private readonly IBotChannelRequest _botChannelRequest;
		/// <summary>
		/// Passed to both GetLogger calls so that log entries name this class.
		/// </summary>
		private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

		/// <summary>
		/// Values of these headers are written as "***" in the debug header dump; the names are
		/// matched ignoring case.
		/// </summary>
		private static readonly string[] SensitiveHeaders = { "Authorization", "Proxy-Authorization", "Cookie" };

		/// <summary>
		/// Every dependency except logManager is null-checked and kept; logManager is checked but
		/// only used to create the two loggers, so it is not stored.
		/// </summary>
		public RequestHandler(IQSLogManager logManager, IHttpDataParser httpDataParser, IQpsApiHandler qpsApiHandler, IRedirectionHandler redirectionHandler,
			IAuthenticationHandler authenticationHandler, ICommunicationHandler communicationHandler, IConnectionDataValidator connectionDataValidator,
			ICorsHandler corsHandler, IHttpResponder httpResponder, IProxyConfiguration proxyConfiguration, IBotChannelRequest botChannelRequest)
		{
			if (logManager == null)
			{
				throw new ArgumentNullException(nameof(logManager));
			}
			_httpDataParser = httpDataParser ?? throw new ArgumentNullException(nameof(httpDataParser));
			_qpsApiHandler = qpsApiHandler ?? throw new ArgumentNullException(nameof(qpsApiHandler));
			_redirectionHandler = redirectionHandler ?? throw new ArgumentNullException(nameof(redirectionHandler));
			_authenticationHandler = authenticationHandler ?? throw new ArgumentNullException(nameof(authenticationHandler));
			_communicationHandler = communicationHandler ?? throw new ArgumentNullException(nameof(communicationHandler));
			_connectionDataValidator = connectionDataValidator ?? throw new ArgumentNullException(nameof(connectionDataValidator));
			_corsHandler = corsHandler ?? throw new ArgumentNullException(nameof(corsHandler));
			_auditLog = logManager.GetLogger(Garvovex.Sense.Logging.Facility.Audit, _declaringType);
			_systemLog = logManager.GetLogger(Garvovex.Sense.Logging.Facility.System, _declaringType);
			_httpResponder = httpResponder ?? throw new ArgumentNullException(nameof(httpResponder));
			_proxyConfiguration = proxyConfiguration ?? throw new ArgumentNullException(nameof(proxyConfiguration));
			_botChannelRequest = botChannelRequest ?? throw new ArgumentNullException(nameof(botChannelRequest));
		}

		/// <summary>
		/// Returns once the parse has started; the rest of the work runs in the parse callback.
		/// </summary>
		public void HandleIncomingConnection(IConnectionData connectionData, Action<Exception> onError)
		{
			ParseHeaders(connectionData, onError);
		}

		private void ParseHeaders(IConnectionData connectionData, Action<Exception> onError)
		{
			_httpDataParser.Parse(connectionData, () =>
			{
				// Clears any session left by an earlier request on this connection, because
				// OnRequestCompleted loops back here for each keep-alive request.
				connectionData.Session = null;
				LogRequestHeaders(connectionData);
				switch (connectionData.State)
				{
					case ConnectionState.Open:
					{
						// OPTIONS and preflight requests get past an unknown route so that CORS
						// handling can still answer them; every other request type is rejected.
						if (connectionData.Request.RouteType == ProxyRouteType.Unknown)
						{
							if (connectionData.Request.Type != ProxyRequestType.Options
								&& connectionData.Request.Type != ProxyRequestType.Preflight)
							{
								HandleUnknownRoute(connectionData, onError);
								// No completion callback is given on this path, so the connection
								// is not parsed again from here; onError decides what happens
								// next.
								break;
							}
						}

						// Set before any branch runs, so that every handler below can read the
						// cookie name.
						connectionData.Request.SessionCookieName = connectionData.GetSessionCookieName();

						// Handle Saml 2 logout response and redirect request (back to site after logout)
						if (IsSamlSingleLogoutResponse(connectionData))
						{
							// This path receives no completion callback; it disposes the
							// connection itself, so the connection is not reused.
							HandleSamlLogoutResponse(connectionData);
						}
						else if (IsBotChannelRequest(connectionData) && _botChannelRequest.IsBotChannelServiceRunning(connectionData) && _botChannelRequest.IsAzureBotRequest(connectionData))
						{
							_botChannelRequest.ForwardRequestToBotChannelService(connectionData, onError);
						}
						else if (IsSessionEstablishmentRequest(connectionData))
						{
							// Taken for plain HTTP requests and for WebSocket upgrades.
							SessionEstablishment(connectionData, () => OnRequestCompleted(connectionData, onError), onError);
						}
						else
						{
							HandleOtherRequest(connectionData, () => OnRequestCompleted(connectionData, onError), onError);
						}

						break;
					}
					case ConnectionState.Closed:
					{
						_auditLog.Debug(new AuditLogData(connectionData), "Connection has ended");
						connectionData.Dispose();
						break;
					}
					// No completion callback runs here; the streaming case is finished later
					// through OnRequestCompleted.
					case ConnectionState.Streaming:
						// Websockets will never return when streaming
						break;
				}
			}, onError);
		}

		/// <summary>
		/// Completion callback for one request: Open means keep-alive, so the next request is
		/// parsed; Streaming or Closed disposes the connection.
		/// </summary>
		private void OnRequestCompleted(IConnectionData connectionData, Action<Exception> onError)
		{
			switch (connectionData.State)
			{
				case ConnectionState.Open:
					ParseHeaders(connectionData, onError);
					break;
				case ConnectionState.Streaming:
					if (_auditLog.IsDebugEnabled)
					{
						_auditLog.DebugFormat(new AuditLogData(connectionData), "Ended websocket streaming {0}", connectionData.ConnectionId);
					}
					connectionData.Dispose();
					break;
				case ConnectionState.Closed:
					if (_auditLog.IsDebugEnabled)
					{
						_auditLog.DebugFormat(new AuditLogData(connectionData), "Connection has ended {0}", connectionData.ConnectionId);
					}
					connectionData.Dispose();
					break;
			}
		}

		private void LogRequestHeaders(IConnectionData connectionData)
		{
			// Returns before building the string, so header formatting costs nothing when debug
			// logging is off.
			if (!_auditLog.IsDebugEnabled)
			{
				return;
			}
			var sb = new StringBuilder();

			// Three cases: no request, a request without headers (type only), or the full first
			// line plus every header with sensitive values masked.
			if (connectionData.Request is null)
			{
				sb.Append(" No http request |");
			}
			else if (connectionData.Request.Headers is null)
			{
				sb.Append("ProxyRequestType : " + connectionData.Request.Type + " |");
				sb.Append(" No http headers |");
			}
			else
			{
				sb.Append("ProxyRequestType : " + connectionData.Request.Type + " |");
				sb.Append(" ");
				sb.Append(connectionData.Request.Headers.FirstLine);
				sb.Append(" ");
				sb.Append("| HttpHeaders : => | ");
				foreach (var key in connectionData.Request.Headers.HeaderKeys)
				{
					sb.Append(key);
					sb.Append(" : ");
					if (IsSensitiveHeader(key))
					{
						sb.Append("***");
					}
					else
					{
						sb.Append(connectionData.Request.Headers[key]);
					}
					sb.Append(" | ");
				}
			}

			_auditLog.Debug(new AuditLogData(connectionData), sb.ToString());
		}

		/// <summary>
		/// Linear scan over the three names; for example, both "cookie" and "COOKIE" return true.
		/// </summary>
		private static bool IsSensitiveHeader(string key)
		{
			foreach (var name in SensitiveHeaders)
			{
				if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		private void HandleUnknownRoute(IConnectionData connectionData, Action<Exception> onError)
		{
			// The log entry gives the header path, and the exception gives the full Uri; its
			// message is built lazily through the lambda.
			_auditLog.ErrorFormat(new AuditLogData(connectionData), "Unable to route {0} request for {1}", connectionData.Request.Type, connectionData.Request.Headers.Path);
			onError(new RequestHandlerException(() => string.Format(CultureInfo.InvariantCulture, GarvovexSenseLocalizations.proxy_core_unknown_route_type, connectionData.Request.Type, connectionData.Request.Uri)));
		}

		/// <summary>
		/// Only Api and Preflight requests are handled here; every other type falls through to the
		/// unknown-request-type error.
		/// </summary>
		private void HandleOtherRequest(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
		{
			switch (connectionData.Request.Type)
			{
				case ProxyRequestType.Api:
					IRestMethodInstance restMethod;

					// The callbacks are passed in so that the lookup can respond itself when
					// nothing matches; the method runs only when it returns true.
					if (_qpsApiHandler.FindMatchingRestMethod(connectionData, out restMethod, onComplete, onError))
					{
						var handler = new AsyncHandler(connectionData,
							() => _qpsApiHandler.HandleRequest(connectionData, restMethod, onComplete, onError),
							onError);

						// The REST method runs inside the AsyncHandler, and only after the claims
						// check invokes it.
						_authenticationHandler.CheckAuthenticationClaims(handler);
					}
					// Returns so that a handled type never reaches the error below.
					return;
				case ProxyRequestType.Preflight:
					_corsHandler.HandlePreflightRequest(connectionData, onComplete, onError);
					return;
			}

			onError(new RequestHandlerException(() => GarvovexSenseLocalizations.proxy_core_unknown_request_type));
		}

		private void SessionEstablishment(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
		{
			// The origin is checked before authentication is started.
			_connectionDataValidator.CheckOrigin(connectionData);
			_authenticationHandler.Authenticate(new AsyncHandler(connectionData, () => AfterAuthentication(connectionData, onComplete, onError), onError));
		}

		private static bool IsSessionEstablishmentRequest(IConnectionData connectionData)
		{
			return connectionData.Request.Type == ProxyRequestType.Http || connectionData.Request.IsWebSocket;
		}

		private void AfterAuthentication(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
		{
			// When the static flag is set, QMC routes go to internal authentication before the
			// authenticated state is even checked.
			if (QPSMain.DisableAuthenticationPortRedirection && connectionData.Request.RouteType == ProxyRouteType.QMC)
			{
				_redirectionHandler.ForwardToInternalAuthentication(connectionData, onComplete, onError);
				return;
			}

			if (connectionData.IsAuthenticated)
			{
				// A completed SAML assertion consumer request is answered with a temporary
				// redirect to its relay state URI instead of being proxied.
				if (connectionData.Request.ProxySubpath == ProxySubpath.SamlAcsExternal)
				{
					var samlRedirectUri = connectionData.VirtualProxy.SamlAuthenticationHandler.GetRelayStateUri(connectionData);
					_redirectionHandler.SendTemporaryRedirect(connectionData, onComplete, onError, samlRedirectUri);
				}
				else
				{
					// Change polls skip the meta-session lookup, so polling does not update last
					// activity and leaves AccessTypeResult unset.
					if (!connectionData.Target.IsQrsChangePoll)
					{
						var metaSession = connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId);
						metaSession.UpdateLastActivity();
						connectionData.AccessTypeResult = metaSession.AccessTypeResult;
					}

					_communicationHandler.OpenCommunication(connectionData, onComplete, onError);
				}
			}
			else if (connectionData.Request.Headers.Verb != "GET")
			{
				onError(new RequestHandlerException(() => GarvovexSenseLocalizations.proxy_communication_http_reason_phrase_403_verb_must_be_get, 403));
			}
			else
			{
				// An unauthenticated change poll gets a 440 response instead of a redirect to
				// login.
				if (connectionData.Target.IsQrsChangePoll)
				{
					SendLoginTimeout(connectionData, onComplete, onError);
				}
				else
				{
					RedirectToAuthenticationModule(connectionData, onComplete, onError);
				}
			}
		}


		/// <summary>
		/// Checks if incoming URL match the logout response from an Identity Provider
		/// based on saml2 spec https://tools.oasis-open.org/version-control/browse/wsvn/security/trunk/saml-core-2.0-os.pdf?rev=153426 
		/// </summary>
		/// <param name="connectionData"></param>
		/// <returns></returns>
		private static bool IsSamlSingleLogoutResponse(IConnectionData connectionData)
		{
			return connectionData.Request.ProxySubpath == ProxySubpath.SamlSlsExternal;
		}

		private void HandleSamlLogoutResponse(IConnectionData connectionData)
		{
			var logoutResponse = connectionData.VirtualProxy.SamlAuthenticationHandler.GetLogoutResponse(connectionData);
			// When no logout response can be read, the connection is dropped without any reply.
			if (logoutResponse == null)
			{
				connectionData.Dispose();
				return;
			}
			
			// A response whose request ID cannot be consumed is logged and the connection is
			// dropped without sending the logged-out page.
			if (!connectionData.VirtualProxy.SamlAuthenticationHandler.ConsumeLogoutRequestId(logoutResponse))
			{
				_systemLog.Error("SAML Logout Response has been received without Garvovex Sense sending a request");
				connectionData.Dispose();
				return;
			}

			LogLogoutResponseStatusCode(connectionData, logoutResponse);

			var redirectUri = connectionData.VirtualProxy.SamlAuthenticationHandler.GetRelayStateUri(connectionData);
			// The relay state URI is stored under targetUri in the query string before the
			// logged-out page is sent.
			connectionData.Request.QueryString["targetUri"] = redirectUri.ToString();

			// Success and failure both end by disposing the connection; the exception from a
			// failed send is discarded.
			_httpResponder.SendLogoutResponse(
				connectionData,
				connectionData.Dispose,
				(ex) => {
					connectionData.Dispose();
				},
				_proxyConfiguration.ProxySettings.ProxyService.Settings.LoggedOutPageTemplate);
		}

		private void LogLogoutResponseStatusCode(IConnectionData connectionData, LogoutResponse logoutResponse)
		{
			const string successStatusCode = "urn:oasis:names:tc:SAML:2.0:status:Success";
			
			// Any code other than the success URN logs a warning; a missing subordinate code is
			// logged as an empty string.
			var statusCode = logoutResponse.Status.StatusCode.Code;
			if (statusCode != successStatusCode)
			{
				var subStatusCode = logoutResponse.Status.StatusCode.SubordinateStatusCode != null ? logoutResponse.Status.StatusCode.SubordinateStatusCode.Code : "";
				_auditLog.WarnFormat(new AuditLogData(connectionData), "The Identity Provider failed logout. StatusCode={0}, SubordinateStatusCode={1}", statusCode, subStatusCode);
			}
		}

		private void RedirectToAuthenticationModule(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
		{
			// Only the first unauthenticated GET on a connection is redirected; later ones
			// complete without writing anything.
			if (!connectionData.IsRedirectionSent)
			{
				connectionData.IsRedirectionSent = true;
				_redirectionHandler.RedirectToAuthentication(connectionData, onComplete, onError);
			}
			else
			{
				onComplete();
			}
		}

		private static void SendLoginTimeout(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
		{
			// A bare 440 status line is sent; its reason phrase is "Login Time-out".
			var httpResponse = new HttpResponseHeaders { Version = "HTTP/1.1", Code = "440", Reason = "Login Time-out" };

			httpResponse.WriteToStream(false, connectionData.ClientStream,
				() =>
				{
					// The state is set to Closed before onComplete runs, so OnRequestCompleted
					// disposes the connection instead of parsing again.
					connectionData.State = ConnectionState.Closed;
					onComplete();
				},
			onError, true);
		}

		private static bool IsBotChannelRequest(IConnectionData connectionData)
		{
			// Any exception while reading the request type or Uri makes this return false, so the
			// request falls through to the later branches.
			try
			{
				return connectionData.Request.Type == ProxyRequestType.Http &&
				       connectionData.Request.Uri.AbsolutePath == "/api/messages";
			}
			catch
			{
				return false;
			}
		}
	}
}
