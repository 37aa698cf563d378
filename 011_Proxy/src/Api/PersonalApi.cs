/*
 * Implements the personal REST endpoints that let a client query its session, log out, check for a
 * recent restart, and finish a logout. Each method receives an AsyncHandler<string> that carries
 * the connection data. A method either completes the handler with a string result, or writes the
 * response itself through the HTTP responder or the redirection handler and disposes the
 * connection once that send succeeds or fails. PostLogout expects the session named by the request
 * cookie to be gone already. For SAML virtual proxies with single logout enabled, it consumes the
 * stored NameId and SessionIndex to redirect the browser to the identity provider; otherwise it
 * renders the configured logged-out page.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using ModuleBase;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.Proxy;
using Proxy.Communication.Http;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.DefaultModules.Session;
using Proxy.Domain.Model;
using Proxy.Localization;
using Proxy.Settings;
using Proxy.SessionEstablishment;
using Proxy.SessionEstablishment.Authentication;
using Proxy.SessionEstablishment.Authentication.SAML;
using Proxy.Util;

namespace Proxy.Api
{
    [IoCSingleton]
    public class PersonalApi : IPersonalApi
    {
        /// <summary>
        /// Resolved once through reflection and used only to name the audit logger.
        /// </summary>
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly IRestartStateMachine _restartStateMachine;
        private readonly IProxyEnvironment _proxyEnvironment;
        private readonly IQSLog _auditLog;
        private readonly IHttpResponder _httpResponder;
        private readonly IProxyConfiguration _proxyConfiguration;
        private readonly IRedirectionHandler _redirectionHandler;
        private readonly IClientTargetUriMap _clientTargetUriMap;
        private readonly ISamlAuthenticationResponseDataRepository _samlAuthenticationResponseDataRepository;
        private readonly IConnectionDataValidator _connectionDataValidator;

        public PersonalApi(
            IQSLogManager logManager,
            IRestartStateMachine restartStateMachine,
            IProxyEnvironment proxyEnvironment,
            IHttpResponder httpResponder,
            IProxyConfiguration proxyConfiguration,
            IRedirectionHandler redirectionHandler,
            IClientTargetUriMap clientTargetUriMap,
            ISamlAuthenticationResponseDataRepository samlAuthenticationResponseDataRepository,
            IConnectionDataValidator connectionDataValidator)
        {
            if (logManager == null)
                throw new ArgumentNullException(nameof(logManager));

            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _restartStateMachine = restartStateMachine ?? throw new ArgumentNullException(nameof(restartStateMachine));
            _proxyEnvironment = proxyEnvironment ?? throw new ArgumentNullException(nameof(proxyEnvironment));
            _httpResponder = httpResponder ?? throw new ArgumentNullException(nameof(httpResponder));
            _proxyConfiguration = proxyConfiguration ?? throw new ArgumentNullException(nameof(proxyConfiguration));
            _redirectionHandler = redirectionHandler ?? throw new ArgumentNullException(nameof(redirectionHandler));
            _clientTargetUriMap = clientTargetUriMap ?? throw new ArgumentNullException(nameof(clientTargetUriMap));
            _samlAuthenticationResponseDataRepository = samlAuthenticationResponseDataRepository ?? throw new ArgumentNullException(nameof(samlAuthenticationResponseDataRepository));
            _connectionDataValidator = connectionDataValidator ?? throw new ArgumentNullException(nameof(connectionDataValidator));
        }

        /// <summary>
        /// Replies with a JSON dictionary. For an authenticated, non-anonymous user, the reply is
        /// sent from the asynchronous user lookup's callbacks. Otherwise it is built and sent at
        /// the end of the method with "session":"inactive".
        /// </summary>
        [RESTMethodLogging(AuditActivityLog = true, UseCase = UseCase.GetSessionInfo, Service = GarvovexService.Proxy)]
        public void IsActive(AsyncHandler<string> responseHandler)
        {
            var connectionData = responseHandler.ConnectionData;
            var session = connectionData.Session;

            var response = new Dictionary<string, string>();
            if (connectionData.IsAuthenticated)
            {
                response.Add("userDirectory", session.UserDirectory);
                response.Add("userId", session.UserId);

                // An anonymous user skips the lookup and falls through to the inactive reply,
                // which still carries the userDirectory and userId already added.
                if (!CallContextExtensions.IsAnonymousUser(session.UserDirectory, session.UserId))
                {
                    var requestHandler = new AsyncHandler<User>(
                        user =>
                        {
                            response.Add("userName", user.Name);
                            response.Add("logoutUri", connectionData.LogoutUri.ToString());
                            // On success the reply gains userName and logoutUri; if the lookup
                            // fails, the reply carries only userDirectory and userId.
                            responseHandler.OnComplete(JsonConvert.SerializeObject(response));
                        },
                        exception =>
                        {
                            // Default
                            responseHandler.OnComplete(JsonConvert.SerializeObject(response));
                        });

                    _proxyEnvironment.LocalQrsRestClient.GetUser(requestHandler, session.UserDirectory, session.UserId);

                    // The reply is sent from the callbacks, so returning here keeps the inactive
                    // branch below from completing the handler a second time.
                    return;
                }
            }

            string targetUri;
            // loginUri is offered only when the target URI validates, is non-empty, and the
            // virtual proxy's anonymous access mode is anything other than NoAnonymousUser.
            if (_connectionDataValidator.TryGetTargetUri(connectionData, out targetUri)
                && !string.IsNullOrEmpty(targetUri)
                && connectionData.VirtualProxy.Settings.AnonymousAccessMode != AnonymousAccessModeEnum.NoAnonymousUser)
            {
                var loginUri = connectionData.GetAuthenticationModuleUri(createClientTargetUriId: false);
                if (loginUri != null)
                {
                    response.Add("loginUri", loginUri.ToString());
                }
            }

            // Every reply on this path gets "session":"inactive", including an authenticated
            // anonymous user, for example {"userDirectory":…,"userId":…,"session":"inactive"}.
            response.Add("session", "inactive");
            responseHandler.OnComplete(JsonConvert.SerializeObject(response));
        }

        [RESTMethodLogging(AuditSecurityLog = true, UseCase = UseCase.Logout, Service = GarvovexService.Proxy)]
        public void HandleLogout(AsyncHandler<string> responseHandler)
        {
            var connectionData = responseHandler.ConnectionData;
            var session = connectionData.Session;

            // With no session, a 204 is written directly instead of going through responseHandler,
            // and the connection is disposed whether the send succeeds or fails.
            if (session == null)
            {
                _httpResponder.SendResponse(connectionData, 204, QPS.proxy_communication_http_reason_phrase_204, "text/plain", null, connectionData.Dispose, ex => connectionData.Dispose());
                return;
            }

            var user = new BaseUser(session.UserDirectory, session.UserId);

            // Passes the session client the user built from the session's directory and id, plus a
            // Logout client notification. The completion callback writes the audit line and
            // returns an empty string as the result handed on through
            // responseHandler.BeforeComplete.
            connectionData.VirtualProxy.SessionClient.DeleteUserWithNotification(
                user,
                new ClientNotification(ClientMessageMethod.Logout, "User logged out manually", ClientNotificationSeverity.Info),
                responseHandler.BeforeComplete<SessionLogic.SessionData[]>(removedSessions =>
                {
                    _auditLog.InfoFormat(new AuditLogData(connectionData), "User {0} has logged out", user);
                    return string.Empty;
                }));
        }

        [RESTMethodLogging(AuditServiceLog = true, UseCase = UseCase.GetWasRestarted, Service = GarvovexService.Proxy)]
        public void WasRestarted(AsyncHandler<string> responseHandler)
        {
            // Replies with the plain string "true" or "false".
            responseHandler.OnComplete(_restartStateMachine.CheckIfRecentlyRestarted() ? "true" : "false");
        }

        /// <summary>
        /// Takes its steps in a fixed order. First an encoded login targetUri is redirected to,
        /// then a still-active session is rejected, then the SAML single-logout redirect is tried,
        /// and finally the logged-out page is sent. Every branch writes its own response and
        /// disposes the connection.
        /// </summary>
        public void PostLogout(AsyncHandler<string> responseHandler)
        {
            var connectionData = responseHandler.ConnectionData;
            var qliksenseSessionId = connectionData.Request.CookieSessionId;
            var targetUri = connectionData.Request?.QueryString.Get("targetUri");

            // TryGetTargetUri overwrites targetUri with its validated value. A failed validation
            // yields 400; otherwise the browser is redirected to that URI before any of the
            // session checks below run.
            if (!string.IsNullOrEmpty(targetUri) && HttpResponder.IsLoginUriEncoded(targetUri))
            {
                if (!_connectionDataValidator.TryGetTargetUri(connectionData, out targetUri))
                {
                    _httpResponder.SendErrorResponse(
                        connectionData,
                        400,
                        () => QPS.proxy_communication_http_reason_phrase_400,
                        connectionData.Dispose,
                        ex => connectionData.Dispose());

                    return;
                }

                _redirectionHandler.SendTemporaryRedirect(
                    connectionData,
                    connectionData.Dispose,
                    responseHandler.OnError,
                    new Uri(targetUri));

                return;
            }

            // When the cookie's session id still equals the live session's id, the logout has not
            // happened, so the request is refused with 400 and an audit warning.
            if (!string.IsNullOrEmpty(qliksenseSessionId)
                && connectionData.Session != null
                && connectionData.Session.SessionId == qliksenseSessionId)
            {
                _auditLog.Warn(new AuditLogData(connectionData), "PostLogout called with active session. The session must be an inactive session.");

                _httpResponder.SendErrorResponse(
                    connectionData,
                    400,
                    () => QPS.proxy_communication_http_reason_phrase_400,
                    connectionData.Dispose,
                    ex => connectionData.Dispose());

                return;
            }

            // The SAML logout redirect needs all three conditions: the SAML authentication method,
            // SamlSlo enabled, and a session cookie to look up the stored response data.
            if (connectionData.VirtualProxy.Settings.AuthenticationMethod == AuthenticationMethodEnum.SAML
                && connectionData.VirtualProxy.Settings.SamlSlo
                && qliksenseSessionId != null)
            {
                var samlData = _samlAuthenticationResponseDataRepository.Get(qliksenseSessionId);
                if (samlData != null)
                {
                    // The stored data is deleted before its fields are checked. A repeated
                    // PostLogout with the same cookie therefore finds nothing, logs the warning
                    // below and gets the plain logged-out page.
                    _samlAuthenticationResponseDataRepository.Delete(qliksenseSessionId);

                    // Without a NameId no logout request can be built for the identity provider,
                    // so the user only sees the local logged-out page.
                    if (samlData.NameId == null)
                    {
                        _auditLog.Warn(new AuditLogData(connectionData), "SAML Logout Request has not been sent due to invalid NameId. Please check the configuration of your Identity Provider");

                        _httpResponder.SendLogoutResponse(
                            connectionData,
                            connectionData.Dispose,
                            ex => connectionData.Dispose(),
                            _proxyConfiguration.ProxySettings.ProxyService.Settings.LoggedOutPageTemplate);

                        return;
                    }

                    if (samlData.SessionIndex == null)
                    {
                        _auditLog.Warn(new AuditLogData(connectionData), "SAML Logout Request has not been sent due to invalid session index. Please check the configuration of your Identity Provider");

                        _httpResponder.SendLogoutResponse(
                            connectionData,
                            connectionData.Dispose,
                            ex => connectionData.Dispose(),
                            _proxyConfiguration.ProxySettings.ProxyService.Settings.LoggedOutPageTemplate);

                        return;
                    }

                    // After validation, a non-empty target URI is registered in the client target
                    // URI map and only its id is passed on; with no target URI, uriId stays empty.
                    if (!_connectionDataValidator.TryGetTargetUri(connectionData, out targetUri))
                    {
                        _httpResponder.SendErrorResponse(
                            connectionData,
                            400,
                            () => QPS.proxy_communication_http_reason_phrase_400,
                            connectionData.Dispose,
                            ex => connectionData.Dispose());

                        return;
                    }

                    var uriId = string.Empty;
                    if (!string.IsNullOrEmpty(targetUri))
                    {
                        uriId = _clientTargetUriMap.CreateTargetId(new Uri(targetUri));
                    }

                    var nameId = samlData.NameId;
                    var sessionIndex = samlData.SessionIndex;
                    // The virtual proxy's SAML handler builds the identity-provider logout URI
                    // from the target id, NameId and SessionIndex, and the browser is sent there
                    // with a temporary redirect.
                    var rdUri = connectionData.VirtualProxy.SamlAuthenticationHandler.GetRedirectToIdpUriLogout(uriId, nameId, sessionIndex);

                    _redirectionHandler.SendTemporaryRedirect(
                        connectionData,
                        connectionData.Dispose,
                        responseHandler.OnError,
                        rdUri);

                    return;
                }

                // Reached when no SAML data is stored for the cookie; after the warning, control
                // falls through to the ordinary logged-out page.
                _auditLog.Warn(new AuditLogData(connectionData), "There is no NameId and SessionIndex for qliksense sessionId: " + qliksenseSessionId);
            }

            // Renders the logged-out page from the template in the proxy service settings.
            _httpResponder.SendLogoutResponse(
                connectionData,
                connectionData.Dispose,
                ex => connectionData.Dispose(),
                _proxyConfiguration.ProxySettings.ProxyService.Settings.LoggedOutPageTemplate);
        }
    }
}
