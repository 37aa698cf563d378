/*
 * Works out which user each incoming proxy request belongs to, and whether an existing session can
 * be reused or a new one must be created. The private Authenticate first rejects requests that
 * carry duplicate session cookies. It then extracts a candidate identity (ticket, header user,
 * SAML user or JWT user) according to the virtual proxy's configured method, and only afterwards
 * looks up the cookie session through the session handler. A session that passes
 * ValidateIncomingSession is reused; otherwise CheckAuthenticationAttempt falls back to the
 * candidate identity or an anonymous user and has the session handler create a session, which
 * ProcessNewSession stores and turns into a Set-Cookie value. Unless only claims are being
 * checked, the flow then goes through capability lookup and a license access request before
 * completion; results travel on the shared IConnectionData, and failures are either thrown
 * directly or passed to OnError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Proxy.Core;
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Exceptions;
using Proxy.Localization;
using Proxy.Settings;
using Proxy.SessionEstablishment.Authentication.SAML;
using Proxy.SessionEstablishment.Session;
using Proxy.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using SessionLogic;
using Path = System.IO.Path;
using BaseUser = ModuleBase.BaseUser;

namespace Proxy.SessionEstablishment.Authentication
{
    /// <summary>
    /// Holds no per-request state: everything a request needs is carried in an
    /// AuthenticationContext and the IConnectionData. The fields are loggers and collaborators
    /// fixed at construction.
    /// </summary>
    public class AuthenticationHandler : IAuthenticationHandler
    {
        #region private members

        /// <summary>
        /// Label recorded in AuthenticationContext.AuthenticationMethod and written to the audit
        /// logs. SetCookie also compares against this value to decide whether the session id needs
        /// the header-session form.
        /// </summary>
        private const string AUTHENTICATION_METHOD_HEADER = "header";
        private const string AUTHENTICATION_METHOD_TICKET = "ticket";
        /// <summary>
        /// The SAML and JWT labels are only ever assigned to the context, for logging after a
        /// session is created.
        /// </summary>
        private const string AUTHENTICATION_METHOD_SAML = "saml";
        private const string AUTHENTICATION_METHOD_JWT = "jwt";
        /// <summary>
        /// Besides labelling anonymous logins, this string is the prefix of every generated
        /// anonymous user id in CreateAnonymousUser.
        /// </summary>
        private const string AUTHENTICATION_METHOD_ANONYMOUS = "anonymous";
        /// <summary>
        /// Resolved once by reflection to this class, and passed to GetLogger so that every logger
        /// is tagged with it.
        /// </summary>
        private static readonly Type _declaringType = (MethodBase.GetCurrentMethod()).DeclaringType;
        /// <summary>
        /// Path fragments that still permit anonymous access on a subpath whose anonymous access is
        /// only partial. IsSubpathAnonymousAccessAllowed matches them case-insensitively anywhere
        /// in the request path.
        /// </summary>
        private static readonly string[] _anonymousExceptionPaths = new[] { "qrs/extension", "qrs/datacollection/settings" };

        private readonly IQSLog _auditLog;
        private readonly ISessionHandler _sessionHandler;
        private readonly IQSLog _serviceLog;
        protected readonly IProxyConfiguration _proxyConfiguration;
        private readonly IQSLog _auditSecurityLog;
        private readonly IQSLog _auditActivityLog;
        private readonly ISamlAuthenticationResponseDataRepository _samlAuthenticationResponseDataRepository;
        private readonly ILicenseAccessRequester _licenseAccessRequester;
        /// <summary>
        /// Tracks repeated requests with sessions that failed validation, so that a burst can be
        /// answered with 400 instead of a new login attempt.
        /// </summary>
        private readonly IInvalidSessionCache _invalidSessionCache;
        #endregion

        #region constructor
        /// <summary>
        /// The log manager and cache provider are checked explicitly because they are only used
        /// here, not stored. Every other dependency is null-checked as it is assigned.
        /// </summary>
        public AuthenticationHandler(IQSLogManager logManager, ISessionHandler sessionHandler, IProxyConfiguration proxyConfiguration, ISamlAuthenticationResponseDataRepository samlAuthenticationResponseDataRepository, ILicenseAccessRequester licenseAccessRequester, Func<TimeSpan, IInvalidSessionCache> invalidSessionCacheProvider)
        {
            if (logManager is null) throw new ArgumentNullException(nameof(logManager));
            if (invalidSessionCacheProvider is null) throw new ArgumentNullException(nameof(invalidSessionCacheProvider));

            _sessionHandler = sessionHandler ?? throw new ArgumentNullException(nameof(sessionHandler));
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.Service, _declaringType);
            _proxyConfiguration = proxyConfiguration ?? throw new ArgumentNullException(nameof(proxyConfiguration));
            _auditSecurityLog = logManager.GetLogger(Facility.AuditSecurity, _declaringType);
            _auditActivityLog = logManager.GetLogger(Facility.AuditActivity, _declaringType);
            _samlAuthenticationResponseDataRepository = samlAuthenticationResponseDataRepository ?? throw new ArgumentNullException(nameof(samlAuthenticationResponseDataRepository));
            _licenseAccessRequester = licenseAccessRequester ?? throw new ArgumentNullException(nameof(licenseAccessRequester));
            // One cache instance is built for the lifetime of this handler, configured with the
            // process-wide burst limit time span.
            _invalidSessionCache = invalidSessionCacheProvider(QPSMain.InvalidSessionRequestBurstLimit);
        }

        #endregion

        #region Public members
        /// <summary>
        /// Runs the full pipeline. Once a session is established, it continues into capability
        /// lookup and the license access request before signalling completion.
        /// </summary>
        public void Authenticate(AsyncHandler onCompleteHandler)
        {
            AuthenticationContext authenticationContext = new AuthenticationContext();
            authenticationContext.CheckAuthenticationOnly = false;
            Authenticate(onCompleteHandler, authenticationContext);
        }

        /// <summary>
        /// Same authentication as Authenticate, but it completes as soon as a session is reused or
        /// created, skipping capabilities and license access.
        /// </summary>
        public void CheckAuthenticationClaims(AsyncHandler onCompleteHandler)
        {
            AuthenticationContext authenticationContext = new AuthenticationContext();
            authenticationContext.CheckAuthenticationOnly = true;
            Authenticate(onCompleteHandler, authenticationContext);
        }
        #endregion

        /// <summary>
        /// Shared pipeline behind both public entry points. It may throw synchronously before any
        /// asynchronous call starts; after that, errors from the session handler reach
        /// onCompleteHandler.OnError.
        /// </summary>
        private void Authenticate(AsyncHandler onCompleteHandler, AuthenticationContext authenticationContext)
        {
            IConnectionData connectionData = onCompleteHandler.ConnectionData;
            if (connectionData.ClientStream != null)
            {
                // Endpoints are logged only when a client stream exists, because both are read
                // from it.
                _auditLog.Debug(new AuditLogData(connectionData), ((FormattableString)$"Checking user authentication; {connectionData.ClientStream.LocalEndPoint} <-> {connectionData.ClientStream.RemoteEndPoint}").AsInvariant());
            }

            // Two or more cookies with the session cookie's name make it ambiguous which session
            // is meant, so the request is refused before any credential is read or consumed.
            if (connectionData.Request.NumberOfSessionCookies > 1)
            {
                // The session may already be null when duplicate cookies arrive, so the logged
                // state message is chosen based on whether one was resolved.
                string sessionState = connectionData.Session != null ? string.Format(CultureInfo.InvariantCulture, "Multiple number of session cookies with identical names received") : string.Format(CultureInfo.InvariantCulture, "Connection session is null. May be related to multiple number of session cookies with identical names received");
                ProductionLogUtils.LogWarningToAuditSecurityLog(_auditSecurityLog, connectionData, UseCase.MultipleSessionCookiesReceived, sessionState, "", SecurityClass.Authentication, (int)HttpStatusCode.Forbidden, "Access Denied");
                ProductionLogUtils.LogWarningToServiceLog(_serviceLog, connectionData, UseCase.MultipleSessionCookiesReceived, sessionState, (int)HttpStatusCode.Forbidden, "Access Denied");

                _auditLog.Info(new AuditLogData(connectionData), ((FormattableString)$"Multiple number ({connectionData.Request.NumberOfSessionCookies}) of session cookies with identical names received, access denied").AsInvariant());

                var msg = ((FormattableString)$"Multiple number ('{connectionData.Request.NumberOfSessionCookies}') of session cookies with identical names received, access denied").AsInvariant();
                ProductionLogUtils.LogErrorToAuditSecurityLog(_auditSecurityLog, connectionData, UseCase.MultipleSessionCookiesReceived, msg, "", SecurityClass.Authentication, (int)HttpStatusCode.Forbidden, "Access Denied");
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, connectionData, UseCase.MultipleSessionCookiesReceived, msg, (int)HttpStatusCode.Forbidden, "Access Denied");


                // The message is supplied as a delegate, so the localized resource is only read
                // when the exception message is needed.
                string exceptionMessage() => QPS.proxy_sessionestablishment_authentication_several_cookies_identical_cookies_received;
                throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.InternalServerError);
            }

            // When anonymous access is required, no credential is extracted at all; a ticket in
            // the query string is then left unconsumed. Otherwise, the candidate identity is
            // obtained before the session lookup so that ValidateIncomingSession can compare the
            // cookie session against it. For the ticket method, this means the ticket is consumed
            // even if the existing session is later reused.
            if (!IsAnonymousAccessRequired(connectionData))
            {
                // No default branch here. An unknown method just leaves the context empty, and the
                // later switches in ValidateIncomingSession and CheckAuthenticationAttempt throw
                // for it.
                switch (connectionData.VirtualProxy.Settings.AuthenticationMethod)
                {
                    case AuthenticationMethodEnum.Ticket:
                        authenticationContext.IncomingTicket = ConsumeIncomingTicket(connectionData);
                        break;

                    case AuthenticationMethodEnum.HeaderStaticUserDirectory:
                    case AuthenticationMethodEnum.HeaderDynamicUserDirectory:
                        authenticationContext.User = CreateHeaderUser(connectionData);
                        break;

                    case AuthenticationMethodEnum.SAML:
                        authenticationContext.User = CreateSamlUser(connectionData);
                        break;
                    case AuthenticationMethodEnum.JWT:
                        // The replay flag is kept so that CheckAuthenticationAttempt can log why a
                        // JWT request ended without a user.
                        authenticationContext.User = CreateJwtUser(connectionData, out var isReplayedRequest);
                        authenticationContext.IsReplayedRequest = isReplayedRequest;
                        break;
                }
            }

            // A null or empty cookie id skips the session lookup entirely and goes straight to a
            // fresh authentication attempt.
            var sessionId = connectionData.Request.CookieSessionId;
            if (!string.IsNullOrEmpty(sessionId))
            {
                // The lookup completes asynchronously. The callback receives the stored session,
                // or null when the id is unknown, expired or logged out.
                _sessionHandler.CheckSession(new AsyncHandler<SessionData>(connectionData,
                    session =>
                    {
                        if (ValidateIncomingSession(session, authenticationContext, connectionData))
                        {
                            _auditLog.Debug(new AuditLogData(connectionData), $"User authenticated by session cookie");
                            // The session is attached before completion or the capability chain,
                            // because both read connectionData.Session.
                            connectionData.Session = session;

                            if (authenticationContext.CheckAuthenticationOnly)
                            {
                                onCompleteHandler.OnComplete();
                            }
                            else
                            {
                                GetCapabilitiesAndRequestAccessAsync(onCompleteHandler);
                            }
                        }
                        else 
                        {
                            // A rejected cookie session that is part of a burst of such requests
                            // from the same request/session id ends the request with 400. No new
                            // session is attempted.
                            if (_invalidSessionCache.IsRequestBurst(connectionData.Request, sessionId ))
                            {
                                string exceptionMessage() => QPS.proxy_communication_http_reason_phrase_400;
                                onCompleteHandler.OnError(new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.BadRequest));
                                return;
                            }

                            // A rejected session is otherwise treated as if no cookie had been
                            // sent: the credentials extracted earlier, or anonymous access, decide
                            // the outcome.
                            CheckAuthenticationAttempt(onCompleteHandler, authenticationContext);
                        }
                    }, onCompleteHandler.OnError));
            }
            else
            {
                CheckAuthenticationAttempt(onCompleteHandler, authenticationContext);
            }
        }

        /// <summary>
        /// Returns false when the cookie session must be discarded in favour of a new
        /// authentication attempt. It throws only when the session handler answered with a session
        /// other than the one asked for. The per-method checks compare the session against the
        /// identity extracted earlier, and the two anonymous checks then apply to every method.
        /// </summary>
        private bool ValidateIncomingSession(SessionData session, AuthenticationContext authenticationContext, IConnectionData connectionData)
        {
            if (session == null)
            {
                _auditLog.InfoFormat(new AuditLogData(connectionData), ((FormattableString)$"Session '{connectionData.Request.CookieSessionId}' is invalid (possibly timed out or logged out)").AsInvariant());
                return false;
            }

            // A lookup for cookie id A that returns a session with id B is treated as an internal
            // error (500), not as an invalid session.
            if (session.SessionId != connectionData.Request.CookieSessionId)
            {
                string exceptionMessage() => string.Format(CultureInfo.InvariantCulture, @QPS.proxy_sessionestablishment_authentication_session_handler_returned_bad_session, connectionData.Request.CookieSessionId, session.SessionId);
                throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.InternalServerError);
            }

            switch (connectionData.VirtualProxy.Settings.AuthenticationMethod)
            {
                case AuthenticationMethodEnum.Ticket:
                    if (!session.IsOkWithTicketAuthentication(authenticationContext, connectionData))
                    {
                        // IncomingTicket is dereferenced here, so this log line relies on the
                        // ticket having been consumed when IsOkWithTicketAuthentication rejects
                        // the session.
                        _auditLog.Info(new AuditLogData(connectionData), ((FormattableString)$"Discarding incoming session for user {BaseUser.ToString(session.BaseUser)}, ticket user is {authenticationContext.IncomingTicket.User}").AsInvariant());
                        return false;
                    }
                    break;

                case AuthenticationMethodEnum.HeaderStaticUserDirectory:
                case AuthenticationMethodEnum.HeaderDynamicUserDirectory:
                    if (!session.IsOkWithHeaderAuthentication(authenticationContext, connectionData))
                    {
                        _auditLog.Info(new AuditLogData(connectionData), ((FormattableString)$"Discarding incoming session for user {BaseUser.ToString(session.BaseUser)}, header user is {authenticationContext.User}").AsInvariant());
                        return false;
                    }
                    break;

                case AuthenticationMethodEnum.SAML:
                    if (!session.IsOkWithSamlAuthentication(authenticationContext, connectionData))
                    {
                        _auditLog.Info(new AuditLogData(connectionData), ((FormattableString)$"Discarding incoming session for user {BaseUser.ToString(session.BaseUser)}, SAML user is {authenticationContext.User}").AsInvariant());
                        return false;
                    }
                    break;
                case AuthenticationMethodEnum.JWT:
                    if (!session.IsOkWithJwtAuthentication(authenticationContext, connectionData))
                    {
                        _auditLog.Info(new AuditLogData(connectionData), ((FormattableString)$"Discarding incoming session for user {BaseUser.ToString(session.BaseUser)}, JWT user is {authenticationContext.User}").AsInvariant());
                        return false;
                    }
                    break;
                default:
                    throw new Exception("AuthenticationMethod out of range");
            }

            // Both checks must pass. For example, an anonymous session on a path that no longer
            // allows anonymous access fails the first one and is discarded.
            if (!session.IsAnonymousOk(connectionData))
            {
                _auditLog.Info(new AuditLogData(connectionData), ((FormattableString)$"Discarding incoming session for user {BaseUser.ToString(session.BaseUser)}, anonymous session not allowed").AsInvariant());
                return false;
            }

            if (!session.IsNonAnonymousOk(connectionData))
            {
                _auditLog.Info(new AuditLogData(connectionData), ((FormattableString)$"Discarding incoming session for user {BaseUser.ToString(session.BaseUser)}, non-anonymous session not allowed").AsInvariant());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Chains GetCapabilitiesAsync and, if still needed, RequestAccessAsync. The caller's
        /// handler is completed exactly once by whichever step ends the chain.
        /// </summary>
        private void GetCapabilitiesAndRequestAccessAsync(AsyncHandler onCompleteHandler)
        {
            IConnectionData connectionData = onCompleteHandler.ConnectionData;

            void onComplete()
            {
                // The license request is skipped when it is disabled globally or the meta session
                // already holds an access result. If GetMetaSession returns null, the ?. yields
                // null, so a request is issued.
                if (QPSMain.DisableRequestLicenseAccessAtSessionStart ||
                    connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId)
                        ?.AccessTypeResult != null)
                {
                    onCompleteHandler.OnComplete();
                }
                else
                {
                    RequestAccessAsync(onCompleteHandler);
                }
            }

            // A capability lookup failure is logged and then treated as completion, so the request
            // proceeds without a license access request.
            void onError(Exception exception)
            {
                _auditLog.ErrorFormat(new AuditLogData(connectionData), "Unexpected error setting capabilities in meta session");
                onCompleteHandler.OnComplete();
            }
            AsyncHandler handler = new AsyncHandler(connectionData, onComplete, onError);
            GetCapabilitiesAsync(handler);

        }

        /// <summary>
        /// Both the normal and the connection-error callbacks record the returned result the same
        /// way. The error message delegate in the second is ignored.
        /// </summary>
        private void RequestAccessAsync(AsyncHandler onCompleteHandler)
        {
            IConnectionData connectionData = onCompleteHandler.ConnectionData;

            void SetAccessTypeResult(AccessTypeResult result)
            {
                ProcessAccessRequest(onCompleteHandler, result);
            }

            void SetAccessTypeResultWithConnectionError(AccessTypeResult result, Func<string> _)
            {
                ProcessAccessRequest(onCompleteHandler, result);
            }

            _licenseAccessRequester.RequestAccess(connectionData, SetAccessTypeResult, SetAccessTypeResultWithConnectionError);
        }

        /// <summary>
        /// Records the access result on both the connection and the session's meta session, so
        /// later requests in the same session can skip the request via the check in
        /// GetCapabilitiesAndRequestAccessAsync.
        /// </summary>
        private static void ProcessAccessRequest(AsyncHandler onCompleteHandler, AccessTypeResult result)
        {
            var connectionData = onCompleteHandler.ConnectionData;
            connectionData.AccessTypeResult = result;
            connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId).ProcessAccessTypeResult(result);
            onCompleteHandler.OnComplete();
        }

        /// <summary>
        /// True only when the virtual proxy is in AlwaysAnonymous mode and the requested subpath
        /// has no anonymous access at all. For example, AlwaysAnonymous with a subpath whose access
        /// is None gives true, while the same mode on a Partial subpath gives false. When true,
        /// credential extraction and adoption are skipped throughout this class.
        /// </summary>
        public static bool IsAnonymousAccessRequired(IConnectionData connectionData)
        {
            return connectionData.VirtualProxy.Settings.AnonymousAccessMode == AnonymousAccessModeEnum.AlwaysAnonymous &&
                   (connectionData.Request.ProxySubpath.AnonymousAccess() == SubpathAnonymousAccess.None);
        }

        /// <summary>
        /// Decides whether a request without an authenticated user may continue as anonymous. It is
        /// consulted only after every configured credential has failed to yield a user.
        /// </summary>
        public static bool IsAnonymousAccessAllowed(IConnectionData connectionData)
        {
            // Font files are allowed without authentication.
            if (connectionData.Request.ProxySubpath == ProxySubpath.Resources)
            {
                // The extension is taken from the request path header, so a resources request for
                // a file like "x.woff2" is judged by ".woff2" alone, before the anonymous mode is
                // consulted.
                var fileExtension = Path.GetExtension(connectionData.Request.Headers.Path);
                if (connectionData.VirtualProxy.MimeTypeHelper.IsFontFile(fileExtension))
                {
                    return true;
                }
            }

            switch (connectionData.VirtualProxy.Settings.AnonymousAccessMode)
            {
                case AnonymousAccessModeEnum.NoAnonymousUser:
                    return false;

                case AnonymousAccessModeEnum.AllowAnonymous:
                    // Even when anonymous users are allowed, a request that forces authentication
                    // is refused anonymous access.
                    return !connectionData.Request.ForceAuthentication && IsSubpathAnonymousAccessAllowed(connectionData);

                case AnonymousAccessModeEnum.AlwaysAnonymous:
                // AlwaysAnonymous and any unrecognised mode value share the subpath rule.
                default:
                    return IsSubpathAnonymousAccessAllowed(connectionData);
            }
        }

        private static bool IsSubpathAnonymousAccessAllowed(IConnectionData connectionData)
        {
            // Anonymous access is allowed on any subpath not marked Partial. On a Partial subpath,
            // it is allowed only if the path contains an exception fragment; for example, a path
            // containing "QRS/Extension/schema" matches "qrs/extension" because the comparison
            // ignores case.
            return (connectionData.Request.ProxySubpath.AnonymousAccess() != SubpathAnonymousAccess.Partial) ||
                   (_anonymousExceptionPaths).Any(exceptionPath => connectionData.Request.Headers.Path.Contains(exceptionPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns the extracted credentials into a user, falls back to an anonymous user where
        /// allowed, and either creates a session or completes with no session. It runs both for
        /// requests without a cookie and for cookie sessions that failed validation.
        /// </summary>
        private void CheckAuthenticationAttempt(AsyncHandler onCompleteHandler, AuthenticationContext authenticationContext)
        {
            IConnectionData connectionData = onCompleteHandler.ConnectionData;
            var requestedTicketId = GetTicketId(connectionData);
            // A ticket id in the query string with no consumed ticket is logged as invalid. Under
            // non-ticket methods, IncomingTicket is never set, so any ticket parameter is logged
            // this way as well.
            if (!string.IsNullOrEmpty(requestedTicketId) && authenticationContext.IncomingTicket == null)
            {
                _auditLog.InfoFormat(new AuditLogData(connectionData), @"Ticket '{0}' is invalid (possibly expired or already consumed)", requestedTicketId);
            }

            switch (connectionData.VirtualProxy.Settings.AuthenticationMethod)
            {
                case AuthenticationMethodEnum.Ticket:
                    if (authenticationContext.IncomingTicket != null && !IsAnonymousAccessRequired(connectionData))
                    {
                        // The ticket's user becomes the session user only here, so ticket
                        // authentication takes effect only when no valid cookie session was found.
                        authenticationContext.User = authenticationContext.IncomingTicket.User;
                        authenticationContext.AuthenticationMethod = AUTHENTICATION_METHOD_TICKET;
                    }
                    break;

                case AuthenticationMethodEnum.HeaderStaticUserDirectory:
                case AuthenticationMethodEnum.HeaderDynamicUserDirectory:
                    if (authenticationContext.User != null)
                    {
                        if (IsAnonymousAccessRequired(connectionData))
                        {
                            _auditLog.InfoFormat(new AuditLogData(connectionData), @"Not using incoming header user '{0}', non-anonymous access not allowed", authenticationContext.User.UserId);
                        }
                        else
                        {
                            authenticationContext.AuthenticationMethod = AUTHENTICATION_METHOD_HEADER;
                        }
                    }
                    break;

                case AuthenticationMethodEnum.SAML:
                    if (authenticationContext.User != null && !IsAnonymousAccessRequired(connectionData))
                    {
                        authenticationContext.AuthenticationMethod = AUTHENTICATION_METHOD_SAML;
                    }
                    break;

                case AuthenticationMethodEnum.JWT:
                    // For JWT, a null user with the replay flag set means the token was recognised
                    // but its jti had been seen before. The request is then logged and continues
                    // as unauthenticated.
                    if (!IsAnonymousAccessRequired(connectionData))
                    {
                        if (authenticationContext.User != null)
                        {
                            authenticationContext.AuthenticationMethod = AUTHENTICATION_METHOD_JWT;
                        }

                        if (authenticationContext.User == null && authenticationContext.IsReplayedRequest)
                        {
                            _auditLog.InfoFormat(new AuditLogData(connectionData), @"Jwt authentication attempt treated as a replay as a non unique jti was presented. Request will not be authenticated.");
                        }
                    }
                    break;
                default:
                    throw new Exception("AuthenticationMethod out of range");
            }

            // Anonymous fallback needs no user, anonymous access allowed for this path, and a
            // request that is not for the welcome page. A welcome page request without credentials
            // therefore completes with no session.
            if (authenticationContext.User == null && IsAnonymousAccessAllowed(connectionData)
                && connectionData.Request.Type != ProxyRequestType.GetWelcomepage)
            {
                authenticationContext.User = CreateAnonymousUser();
                authenticationContext.AuthenticationMethod = AUTHENTICATION_METHOD_ANONYMOUS;
            }

            if (authenticationContext.User != null)
            {
                // The service-account check applies to every resolved user, including ticket,
                // header, SAML, JWT and anonymous users. It throws instead of calling OnError, so
                // the failure surfaces from whichever call stack is running this method.
                if (CallContextExtensions.IsServiceAccount(authenticationContext.User.UserDirectory, authenticationContext.User.UserId))
                {
                    _auditLog.InfoFormat(new AuditLogData(connectionData), "Denying access for user {0}, service account not allowed", authenticationContext.User.UserId);

                    var sessionState = connectionData.Session != null ? $"CheckAuthenticationAttempt: Service account not allowed for user '{authenticationContext.User.UserId}'" : $"CheckAuthenticationAttempt: Connection data and session is not established. Check authentication: Service account not allowed";
                    ProductionLogUtils.LogErrorToAuditSecurityLog(_auditSecurityLog, connectionData, UseCase.ServiceAccountLogin, sessionState, "CheckAuthenticationAttempt", SecurityClass.Authentication, (int)HttpStatusCode.Forbidden, "Access Denied");
                    ProductionLogUtils.LogErrorToServiceLog(_serviceLog, connectionData, UseCase.ServiceAccountLogin, sessionState, (int)HttpStatusCode.Forbidden, "Access Denied");

                    string exceptionMessage() => QPS.proxy_sessionestablishment_authentication_service_account_not_allowed;
                    throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.InternalServerError);
                }

                // Session creation is asynchronous. A created-session result goes to
                // ProcessNewSession, and creation failures go straight to the caller's OnError.
                AsyncHandler<AddedSession> onNewSessionHandler = new AsyncHandler<AddedSession>(connectionData, newSession =>
                {
                    ProcessNewSession(onCompleteHandler, newSession.Session, authenticationContext);
                }, onCompleteHandler.OnError);
                _sessionHandler.CreateSession(onNewSessionHandler, authenticationContext.User);
            }
            else
            {
                // Clearing the session also removes a cookie session that failed validation, so
                // nothing downstream sees a stale session.
                connectionData.Session = null;
                onCompleteHandler.OnComplete();
            }
        }

        /// <summary>
        /// Handles the session handler's result for a newly authenticated user. A null or invalid
        /// session is logged and leaves connectionData.Session null, but the method still proceeds
        /// to completion or the capability chain, like a valid one.
        /// </summary>
        private void ProcessNewSession(AsyncHandler onCompleteHandler, SessionData session, AuthenticationContext authenticationContext)
        {
            IConnectionData connectionData = onCompleteHandler.ConnectionData;

            // Local helper so that both failure branches log to the security and service logs with
            // the same 403 and "Login failed" values.
            void LogFailedMessage(string logMsg)
            {
                ProductionLogUtils.LogErrorToAuditSecurityLog(_auditSecurityLog, connectionData, UseCase.ServiceAccountLogin, logMsg, "ProcessNewSession", SecurityClass.Authentication, (int)HttpStatusCode.Forbidden, "Login failed");
                ProductionLogUtils.LogErrorToServiceLog(_serviceLog, connectionData, UseCase.ServiceAccountLogin, logMsg, (int)HttpStatusCode.Forbidden, "Login failed");
            }

            if (session == null)
            {
                connectionData.Session = null;

                LogFailedMessage(((FormattableString)$"ProcessNewSession: Could not create a session for user '{authenticationContext.User.UserDirectory}\\{authenticationContext.User.UserId}'").AsInvariant());

                _auditLog.ErrorFormat(new AuditLogData(connectionData, user: authenticationContext.User), "Not possible to create new session for user {0}", authenticationContext.User.UserId);
            }
            else if (!session.IsValid)
            {
                connectionData.Session = null;

                LogFailedMessage(((FormattableString)$"ProcessNewSession: Session '{session}' created by session module for user '{authenticationContext.User.UserDirectory}\\{authenticationContext.User.UserId}' has an invalid format; session id cannot be <null>, empty string or a string of white spaces").AsInvariant());

                // The invalid-format case covers a session object whose id is null, empty or
                // whitespace, as the logged message states.
                _auditLog.ErrorFormat(new AuditLogData(connectionData, user: authenticationContext.User, session: session), CultureInfo.CurrentCulture, "Session {0} created by session module for user {1} has an invalid format; session id cannot be <null>, empty string or a string of white spaces", session, authenticationContext.User);
            }
            else
            {
                // The session must be attached before SetCookie, which reads
                // connectionData.Session.SessionId to build the cookie value.
                connectionData.Session = session;
                SetCookie(connectionData, authenticationContext.AuthenticationMethod);


                _auditLog.InfoFormat(new AuditLogData(connectionData), ((FormattableString)$"User '{session.BaseUser.UserId}' used '{authenticationContext.AuthenticationMethod}' authentication, got session: '{connectionData.Session.SessionId}'").AsInvariant());
                string sessionState = ((FormattableString)$"User authenticated. User '{connectionData.Session.BaseUser}' used authentication method '{authenticationContext.AuthenticationMethod}' and got session '{connectionData.Session.SessionId}'").AsInvariant();
                ProductionLogUtils.LogInfoToAuditSecurityLog(_auditSecurityLog, connectionData, UseCase.ServiceAccountLogin, sessionState, "", SecurityClass.Authentication, 0, "Success");

                // With SAML single logout enabled, the NameId and SessionIndex are stored under
                // the new session id so a later logout can be matched to this session. The cast
                // relies on the SAML branch of Authenticate having produced the user through the
                // SAML handler.
                if (connectionData.VirtualProxy.Settings.AuthenticationMethod == AuthenticationMethodEnum.SAML &&
                    connectionData.VirtualProxy.Settings.SamlSlo)
                {
                    var samlUser = (SamlUser)authenticationContext.User;
                    _samlAuthenticationResponseDataRepository.Add(session.SessionId, samlUser.NameId, samlUser.SessionIndex);
                }
            }

            // Same split as in the cookie-session path of Authenticate: a claims-only check
            // completes here, and a full authentication continues into capabilities and license
            // access.
            if (authenticationContext.CheckAuthenticationOnly)
            {
                onCompleteHandler.OnComplete();
            }
            else
            {
                GetCapabilitiesAndRequestAccessAsync(onCompleteHandler);
            }
        }

        /// <summary>
        /// Builds a user from the configured authentication header. It returns null when the header
        /// is missing or the method is not header-based, and it throws 400 for a value it cannot
        /// turn into a user.
        /// </summary>
        private static BaseUser CreateHeaderUser(IConnectionData connectionData)
        {
            if (!connectionData.Request.Headers.ContainsKey(connectionData.VirtualProxy.Settings.HeaderAuthenticationHeaderName))
            {
                // send a cookie to clear out the (now defunct) Header Authentication session
                if (connectionData.Request.IsHeaderAuthentication)
                {
                    ClearCookie(connectionData);
                }

                return null;
            }

            string userDirectory, userId;
            string userData = connectionData.Request.Headers[connectionData.VirtualProxy.Settings.HeaderAuthenticationHeaderName];
            // Only the two header methods produce a user. Ticket, SAML and JWT return null here,
            // even when the header is present.
            switch (connectionData.VirtualProxy.Settings.AuthenticationMethod)
            {
                case AuthenticationMethodEnum.Ticket:
                case AuthenticationMethodEnum.SAML:
                case AuthenticationMethodEnum.JWT:
                    return null;

                case AuthenticationMethodEnum.HeaderStaticUserDirectory:
                    // Static directory: the whole header value becomes the user id, and the
                    // directory comes from the virtual proxy settings.
                    userDirectory = connectionData.VirtualProxy.Settings.HeaderAuthenticationStaticUserDirectory;
                    userId = userData;
                    break;

                case AuthenticationMethodEnum.HeaderDynamicUserDirectory:
                    // Dynamic directory: the header value is matched against the configured
                    // pattern, with results cached per header value by GetOrAdd. The named groups
                    // "ud" and "id" supply directory and user id; for example, a match capturing
                    // ud "CORP" and id "alice" yields user CORP/alice.
                    Match match = connectionData.VirtualProxy.HeaderAuthenticationDictionary.GetOrAdd(userData);
                    if (!match.Success)
                    {
                        string exceptionMessage() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_authentication_header_pattern_mismatch, connectionData.VirtualProxy.Settings.HeaderAuthenticationDynamicUserDirectory);
                        throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.BadRequest);
                    }

                    // If the pattern lacks one of these group names, Value is an empty string
                    // rather than an exception, so the user is built with an empty field.
                    userDirectory = match.Groups["ud"].Value;
                    userId = match.Groups["id"].Value;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(connectionData));
            }

            // Property setters on the user may reject the values with ArgumentException. That is
            // reported as a bad header user with 400, keeping the original exception as inner.
            try
            {
                return new BaseUser { UserDirectory = userDirectory, UserId = userId };
            }
            catch (ArgumentException e)
            {
                string exceptionMessage() => QPS.proxy_sessionestablishment_authentication_bad_header_user;
                throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.BadRequest, e);
            }
        }

        /// <summary>
        /// Delegates to the virtual proxy's JWT handler. A null user passes through unchanged, so
        /// the request may still fall back to anonymous. Any AuthenticationHandlerException from
        /// the handler is replaced by a generic bad-JWT 400 naming the virtual proxy description;
        /// the original exception is not kept.
        /// </summary>
        private BaseUser CreateJwtUser(IConnectionData connectionData, out bool isReplayedRequest)
        {
            BaseUser user;
            try
            {
                user = connectionData.VirtualProxy.JwtAuthenticationHandler.GetAuthenticatedUser(connectionData, out isReplayedRequest);
                if (user == null)
                {
                    return null;
                }
            }
            catch (AuthenticationHandlerException)
            {
                string exceptionMessage() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_authentication_bad_jwt, connectionData.VirtualProxy.Settings.Description);
                throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.BadRequest);
            }
            
            _auditLog.DebugFormat(new AuditLogData(connectionData, user: user), "JWT user \"{0}\" requests authentication", user.UserId);
            return user;
        }

        /// <summary>
        /// Same shape as CreateJwtUser, for the SAML handler, with a bad-SAML-response message when
        /// the handler throws AuthenticationHandlerException.
        /// </summary>
        private BaseUser CreateSamlUser(IConnectionData connectionData)
        {
            BaseUser user;
            try
            {
                user = connectionData.VirtualProxy.SamlAuthenticationHandler.GetAuthenticatedUser(connectionData);
                if (user == null)
                {
                    return null;
                }
            }
            catch (AuthenticationHandlerException)
            {
                string exceptionMessage() => string.Format(CultureInfo.InvariantCulture, QPS.proxy_sessionestablishment_authentication_bad_saml_response, connectionData.VirtualProxy.Settings.Description);
                throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.BadRequest);
            }

            _auditLog.DebugFormat(new AuditLogData(connectionData, user: user), "SAML user \"{0}\" requests authentication", user.UserId);
            return user;
        }

        /// <summary>
        /// Consumes the ticket named in the query string, so it is claimed at most once through the
        /// validator. Returns null when there is no ticket id or the validator returns no ticket,
        /// and throws 500 if the returned ticket carries a different id.
        /// </summary>
        private Ticket ConsumeIncomingTicket(IConnectionData connectionData)
        {
            string ticketId = GetTicketId(connectionData);
            if (ticketId == null) return null;

            Ticket ticket = connectionData.VirtualProxy.TicketValidator.ConsumeTicket(ticketId);

            if (ticket == null) return null;
            if (ticket.Id != ticketId)
            {
                string exceptionMessage() => string.Format(CultureInfo.InvariantCulture, @QPS.proxy_sessionestablishment_authentication_bad_ticket, ticketId, ticket.Id);
                throw new AuthenticationHandlerException(exceptionMessage, (int)HttpStatusCode.InternalServerError);
            }

            // The claim is written to the audit activity log before the session exists; session
            // creation happens later in CheckAuthenticationAttempt.
            var sessionState = $"User claimed ticket: '{ticket.Id}'. Session will be etablished";
            ProductionLogUtils.LogInfoToAuditActivityLog(_auditActivityLog, connectionData, UseCase.QvsClaimTicket, sessionState, "ConsumeIncomingTicket", 0, "Success");

            _auditLog.InfoFormat(new AuditLogData(connectionData, ticket: ticket), "User claimed ticket: '{0}'", ticket.Id);

            return ticket;
        }

        /// <summary>
        /// The ticket id is read from the "garvovexTicket" query string parameter. Both
        /// ConsumeIncomingTicket and CheckAuthenticationAttempt read it through this method.
        /// </summary>
        private string GetTicketId(IConnectionData connectionData)
        {
            return connectionData.Request.QueryString["garvovexTicket"];
        }

        private static BaseUser CreateAnonymousUser()
        {
            // Each call yields a new identity, "anonymous" followed by the GUID's 36-character
            // hyphenated form, in directory "NONE". Two anonymous logins therefore never share a
            // user.
            return new BaseUser { UserDirectory = "NONE", UserId = AUTHENTICATION_METHOD_ANONYMOUS + Guid.NewGuid() };
        }

        /// <summary>
        /// Writes the session cookie with an empty value and an expiry date, so the client's stored
        /// session id is replaced.
        /// </summary>
        private static void ClearCookie(IConnectionData connectionData)
        {
            SetCookie(connectionData, string.Empty, false);
        }

        /// <summary>
        /// Builds the complete Set-Cookie value and stores it on the connection. With valid false,
        /// the value is empty and connectionData.Session is not read. For example, id "abc", no
        /// domain and no SameSite or Secure gives name "=abc; Path=/; HttpOnly", with the name
        /// taken from GetSessionCookieName.
        /// </summary>
        private static void SetCookie(IConnectionData connectionData, string authenticationMethod, bool valid = true)
        {
            string sessionId;
            if (valid)
            {
                sessionId = connectionData.Session.SessionId;
                if (authenticationMethod == AUTHENTICATION_METHOD_HEADER)
                {
                    // Header-authenticated sessions get their id rewritten into the header-session
                    // form, which Request.IsHeaderAuthentication later recognises in
                    // CreateHeaderUser.
                    sessionId = Request.CreateHeaderSessionId(sessionId);
                }
            }
            else
            {
                sessionId = string.Empty;
            }

            var domain = connectionData.VirtualProxy.Settings.SessionCookieDomain;
            string cookie = connectionData.GetSessionCookieName() + "=" + sessionId;
            // The Domain attribute is added only when a cookie domain is configured; otherwise,
            // the browser scopes the cookie to the responding host.
            if (!string.IsNullOrEmpty(domain))
            {
                cookie += "; Domain=" + domain;
            }
            cookie += "; Path=/; HttpOnly";
            // Only cleared cookies get an expiry, built from DateTime.MinValue in the RFC 1123 "r"
            // pattern.
            if (!valid)
            {
                cookie += @"; Expires: " + DateTime.MinValue.ToString("r", CultureInfo.InvariantCulture);
            }

            // Secure and SameSite each have separate settings for HTTPS and HTTP requests,
            // selected by whether this request arrived over a secure connection.
            bool hasSecureAttribute = connectionData.SecureRequest
                ? connectionData.VirtualProxy.Settings.HasSecureAttributeHttps
                : connectionData.VirtualProxy.Settings.HasSecureAttributeHttp;
            SameSiteAttributeHttpsEnum sameSiteAttribute = connectionData.SecureRequest
                ? connectionData.VirtualProxy.Settings.SameSiteAttributeHttps
                : connectionData.VirtualProxy.Settings.SameSiteAttributeHttp;
            // The enum member's name is written as the SameSite value, so those names must match
            // what browsers accept. NoAttribute omits the attribute entirely.
            if (sameSiteAttribute != SameSiteAttributeHttpsEnum.NoAttribute)
            {
                cookie += ((FormattableString)$"; SameSite={sameSiteAttribute}").AsInvariant();
            }
            if (hasSecureAttribute)
            {
                cookie += (@"; Secure");
            }

            // Only stored here; the response writer emits it later with the response.
            connectionData.ResponseSetCookie = cookie;
        }

        /// <summary>
        /// Fetches capability flags once per session and caches them on the meta session. The query
        /// runs only when capability querying is enabled, a session exists, and the meta session
        /// has no capability list yet (a missing meta session also counts, through the ?.). Every
        /// path ends in exactly one OnComplete.
        /// </summary>
        private void GetCapabilitiesAsync(AsyncHandler onCompleteHandler)
        {
            IConnectionData connectionData = onCompleteHandler.ConnectionData;

            if (QPSMain.QueryCapabilities && connectionData.Session != null
                                          && connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId)?.Capabilities == null)
            {
                _proxyConfiguration.ProxySettings.CapabilityClient.GetCapabilities(new AsyncHandler<List<Capability>>(capabilities =>
                    {
                        // Only enabled capabilities contribute their flag. For example, three
                        // capabilities with two enabled store a list of two flags.
                        var flags = capabilities.Where(c => c.Enabled).Select(e => e.Flag).ToList();
                        var metasession = connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId);
                        if (metasession != null)
                        {
                            metasession.Capabilities = flags;
                        }

                        onCompleteHandler.OnComplete();
                    }, exception =>
                    {
                        var metasession = connectionData.VirtualProxy.SessionClient.GetMetaSession(connectionData.Session.SessionId);
                        if (metasession != null)
                        {
                            // On failure, an empty list marks the session as already queried, so
                            // later requests do not retry the capability service for this session.
                            metasession.Capabilities = new List<string>();
                        }


                        _auditLog.Warn(new AuditLogData(connectionData), $"Error connecting to capability service: {exception.Message}");
                        ProductionLogUtils.LogWarningToServiceLog(_serviceLog, connectionData, UseCase.ServiceAccountLogin, $"Error connecting to capability service: {exception.Message}", -1, "Warning");
                        onCompleteHandler.OnComplete();
                    }));
                return;
            }

            // No query is needed, either because querying is disabled, there is no session, or the
            // meta session already has capabilities, so the chain continues immediately.
            onCompleteHandler.OnComplete();
        }
    }
}
