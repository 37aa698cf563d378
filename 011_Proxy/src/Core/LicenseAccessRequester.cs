/*
 * Asks the local repository whether a connection may access its target app, and reports the answer
 * through one of two caller callbacks. Each public method builds the same request (session, client
 * host, UI or API context, app id) and the same result handler, and differs only in which
 * repository call it posts. A repository reply flows into ProcessRequestAccessResult, which logs
 * and then calls the granted or denied callback. A failed call never reaches the caller as an
 * exception. It becomes a denied result with a service-failure code. Denied callbacks get the user
 * message as a Func<string>, so the text is only formatted if the caller asks for it.
 */
using System;
using System.Globalization;
using System.Reflection;
using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Localization;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.Logging;
using Proxy.SessionEstablishment.Parsing;

namespace Proxy.Core
{
    [IoCSingleton]
    public class LicenseAccessRequester : ILicenseAccessRequester
    {
        /// <summary>
        /// Resolved once per type and passed as the source type for all three loggers created in
        /// the constructor.
        /// </summary>
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _auditLog;
        private readonly IQSLog _auditSecurityLog;
        private readonly IQSLog _serviceLog;
        private readonly IProxyEnvironment _environment;
        private readonly IVirtualProxyPrefixParser _virtualProxyPrefixParser;

        public LicenseAccessRequester(IQSLogManager logManager, IProxyEnvironment environment, IVirtualProxyPrefixParser virtualProxyPrefixParser)
        {
            if (logManager == null) throw new ArgumentNullException(nameof(logManager));
            if (environment == null) throw new ArgumentNullException(nameof(environment));
            if (virtualProxyPrefixParser == null) throw new ArgumentNullException(nameof(virtualProxyPrefixParser));

            // Three loggers for three facilities. A single outcome is often written to more than
            // one of them, with different detail and status codes.
            _auditLog = logManager.GetLogger(Facility.AuditActivity, _declaringType);
            _auditSecurityLog = logManager.GetLogger(Facility.AuditSecurity, _declaringType);
            _serviceLog = logManager.GetLogger(Facility.Service, _declaringType);
            _environment = environment;
            _virtualProxyPrefixParser = virtualProxyPrefixParser;
        }

        public void RequestAccess(IConnectionData connectionData, Action<AccessTypeResult> onAccessGranted,
            Action<AccessTypeResult, Func<string>> onAccessDenied, bool precheck = false)
        {
            // The precheck flag is used twice: it goes to the repository call and also serves as
            // the silent-denial flag, so a precheck that is denied logs nothing.
            _environment.LocalQrsRestClient.PostLicenseAccessRequest(CreateRequestAccessAsyncHandler(connectionData, onAccessGranted, onAccessDenied, precheck), CreateAccessTypeRequest(connectionData), precheck);
        }

        public void RequestUserAccess(IConnectionData connectionData, Action<AccessTypeResult> onAccessGranted,
            Action<AccessTypeResult, Func<string>> onAccessDenied, bool silentAccessDenied = false)
        {
            _environment.LocalQrsRestClient.PostLicenseUserAccessRequest(CreateRequestAccessAsyncHandler(connectionData, onAccessGranted, onAccessDenied, silentAccessDenied), CreateAccessTypeRequest(connectionData));
        }

        public void RequestLoginAccess(IConnectionData connectionData, Action<AccessTypeResult> onAccessGranted,
            Action<AccessTypeResult, Func<string>> onAccessDenied, bool silentAccessDenied = false)
        {
            _environment.LocalQrsRestClient.PostLicenseLoginAccessRequest(CreateRequestAccessAsyncHandler(connectionData, onAccessGranted, onAccessDenied, silentAccessDenied), CreateAccessTypeRequest(connectionData));
        }

        private AccessTypeRequest CreateAccessTypeRequest(IConnectionData connectionData)
        {
            // AppID falls back to Guid.Empty when the target app is not a GUID. AccessContext is
            // Ui only when IsClientRequest accepts the request's reloadUri and Origin, and Api
            // otherwise.
            return new AccessTypeRequest
            {
                SessionID = connectionData.Session.SessionId,
                Hostname = connectionData.ClientHost,
                AccessContext = IsClientRequest(connectionData.Request) ? AccessContextEnum.Ui : AccessContextEnum.Api,
                AppID = GetTargetAppId(connectionData)
            };
        }

        private AsyncHandler<AccessTypeResult> CreateRequestAccessAsyncHandler(IConnectionData connectionData,
            Action<AccessTypeResult> onAccessGranted,
            Action<AccessTypeResult, Func<string>> onAccessDenied, bool silentAccessDenied)
        {
            // The full constructor is used so the handler carries both the session's BaseUser and
            // the connection data. The success path is ProcessRequestAccessResult.
            return new AsyncHandler<AccessTypeResult>(connectionData.Session.BaseUser, connectionData,
                result => ProcessRequestAccessResult(connectionData, result, onAccessGranted, onAccessDenied,
                    silentAccessDenied),
                exception =>
                {
                    // Failure path, reached when the repository call reports an exception instead
                    // of a result. The same message goes to the audit-security, service and audit
                    // logs, each with the exception's HResult and message.
                    string logMessage = string.Format(CultureInfo.InvariantCulture,
                        "Call to repository to request access for '{0}' was denied",
                        connectionData.AppName());
                    ProductionLogUtils.LogInfoToAuditSecurityLog(_auditSecurityLog, connectionData,
                        UseCase.ProxyLicenseAccessApproval,
                        logMessage, "RequestAccess", SecurityClass.Authorization, exception.HResult, exception.Message);
                    ProductionLogUtils.LogErrorToServiceLog(_serviceLog, connectionData,
                        UseCase.ProxyLicenseAccessApproval, logMessage,
                        exception.HResult, exception.Message);
                    _auditLog.ErrorFormat(new AuditLogData(connectionData),
                        "Call to repository to request access for {0} failed. Exception was {1}",
                        connectionData.AppName(),
                        exception.Message);

                    // A synthetic result stands in for the missing reply. It is marked not
                    // granted, with an Unknown access type and the ConcurrentAccessServiceFailure
                    // code, so callers can tell a service failure from a real denial.
                    AccessTypeResult accessTypeResult = new AccessTypeResult()
                    { 
                     AccessGranted = false, AccessType = AccessTypeEnum.Unknown, 
                     AccessTypeResultCode = AccessTypeResultCodeEnum.ConcurrentAccessServiceFailure
                    };

                    // Uses the fixed localized failure text. No result code is inserted into it.
                    onAccessDenied(accessTypeResult,
                        () => QPS.proxy_core_access_request_failed);
                });
        }

        private void ProcessRequestAccessResult(IConnectionData connectionData, AccessTypeResult result,
            Action<AccessTypeResult> onAccessGranted,
            Action<AccessTypeResult, Func<string>> onAccessDenied, bool silentAccessDenied)
        {
            string logMessage;
            // A grant is always logged, as info with status 0. The silent flag only affects
            // denials.
            if (result.AccessGranted)
            {
                logMessage =
                    FormattableString.Invariant($"Access to app '{connectionData.AppName()}' allowed with access type '{result.AccessType}', result code '{result.AccessTypeResultCode}'");
                ProductionLogUtils.LogInfoToAuditSecurityLog(_auditSecurityLog, connectionData,
                    UseCase.ProxyLicenseAccessApproval, logMessage,
                    "ProcessRequestAccessResult", SecurityClass.Authorization, 0, "Success");
                onAccessGranted(result);
            }
            else
            {
                // When silentAccessDenied is true, none of the three denial log entries are
                // written. The denied callback further down still runs.
                if (!silentAccessDenied)
                {
                    logMessage =
                        FormattableString.Invariant($"Access to app '{connectionData.AppName()}' denied, result code '{result.AccessTypeResultCode}'");
                    ProductionLogUtils.LogErrorToAuditSecurityLog(_auditSecurityLog, connectionData,
                        UseCase.ProxyLicenseAccessApproval, logMessage,
                        "ProcessRequestAccessResult", SecurityClass.Authorization, 403, "Access Denied");
                    ProductionLogUtils.LogErrorToServiceLog(_serviceLog, connectionData,
                        UseCase.ProxyLicenseAccessApproval, logMessage, 403,
                        "Access Denied");
                    _auditLog.Info(new AuditLogData(connectionData), logMessage);
                }

                // The deferred message puts the result code into the localized denial template
                // using the invariant culture. It is built only when the callback invokes the
                // Func.
                onAccessDenied(result,
                    () => string.Format(CultureInfo.InvariantCulture, QPS.proxy_core_access_request_denied,
                        result.AccessTypeResultCode));
            }
        }

        /// <summary>
        /// A request counts as from the client only if it has both a parsable reloadUri query value
        /// and an Origin header. Their hosts must match, ignoring case, and the reloadUri path must
        /// be a hub, sense, ticket or garvovex subpath. A missing or malformed value yields false, not
        /// an exception.
        /// </summary>
        private bool IsClientRequest(Request request)
        {
            Uri reloadUri;
            Uri originUri;
            ProxySubpath subpath;

            try
            {
                reloadUri = new Uri(request.QueryString["reloadUri"]);
                originUri = new Uri(request.Origin);
                // Only the subpath is kept; the prefix output is discarded. A parse failure here,
                // a missing reloadUri or Origin, or a malformed URI all land in the catch block
                // below.
                _virtualProxyPrefixParser.Parse(reloadUri.AbsolutePath, out string _, out subpath);
            }
            catch
            {
                return false;
            }

            // The host names are compared ordinally, ignoring case. Scheme and port play no part,
            // so two URIs whose hosts differ only in letter case, on different ports, still match.
            if (string.Compare(reloadUri.Host, originUri.Host, StringComparison.OrdinalIgnoreCase) != 0) return false;
            return ((subpath == ProxySubpath.Hub ||
                     subpath == ProxySubpath.Sense ||
                     subpath == ProxySubpath.Ticket ||
                     subpath == ProxySubpath.Garvovex));
        }

        private Guid GetTargetAppId(IConnectionData connectionData)
        {
            // A missing or non-GUID app value gives Guid.Empty instead of an exception. For
            // example, an App of "abc" fails TryParse and gives Guid.Empty.
            if (Guid.TryParse(connectionData.Target.App, out Guid appGuid)) return appGuid;
            return Guid.Empty;
        }
    }
}
