/*
 * Checks a request's origin, forwarding headers, host and redirect targets against the server's
 * own valid host names together with the virtual proxy's cross-origin white list. The host names
 * are read once in the constructor and reused for every check. CheckOrigin signals a rejection by
 * throwing a 403 exception. The other checks return false, treat any exception as a rejection and
 * write an audit warning. The Try methods also clear their out value when a check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Proxy.SessionEstablishment.Authentication.SAML;
using Proxy.Communication.Http;
using Proxy.Exceptions;
using Proxy.Util;
using Proxy.Localization;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Communication.Proxy;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.Core.Connection.Validation
{
    [IoCSingleton]
    public class ConnectionDataValidator : IConnectionDataValidator
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IQSLog _auditLog;
        private readonly IOriginHeaderValueValidator _originHeaderValueValidator;
        private readonly ISamlSupport _samlSupport;

        /// <summary>
        /// Snapshot taken at construction; host names the provider would return later are not seen
        /// by this singleton.
        /// </summary>
        private readonly List<string> _validHostNames;

        public ConnectionDataValidator(IOriginHeaderValueValidator originHeaderValueValidator, IValidHostNamesProvider validHostNamesProvider, ISamlSupport samlSupport, IQSLogManager logManager)
        {
            if (logManager == null)
                throw new ArgumentNullException("logManager");

            _originHeaderValueValidator = originHeaderValueValidator ?? throw new ArgumentNullException("originHeaderValueValidator");

            _validHostNames = validHostNamesProvider.GetValidHostNames().ToList();
            _samlSupport = samlSupport ?? throw new ArgumentNullException("samlSupport");
            _auditLog = logManager.GetLogger(Facility.Audit, _declaringType);

            var auditLog = logManager.GetLogger(Facility.RestAudit, _declaringType);
            // The initial host name list goes to the REST audit log, which is separate from the
            // audit logger kept for warnings.
            auditLog.Info("Valid hostnames for websocket origin validators before considering the white list setting: " + string.Join(", ", _validHostNames));
        }

        public void CheckOrigin(IConnectionData connectionData)
        {
            // A request without a virtual proxy is checked against an empty white list.
            var whiteList = connectionData.VirtualProxy?.Settings.WebsocketCrossOriginWhiteList ?? new string[] { };

            // Only WebSocket and WEBDAV requests have their origin checked; every other request
            // returns here at once.
            if ((!connectionData.Request.IsWebSocket && connectionData.Request.Type != ProxyRequestType.WEBDAV) ||
                _originHeaderValueValidator.HasCorrectOrigin(
                    connectionData.Request.Origin, _validHostNames, whiteList))
            {
                return;
            }

            _auditLog.Warn(new AuditLogData(connectionData),
                $"Http request origin is not allowed: {connectionData.Request.Origin}. White list for allowed origins are configurable for the proxy service: Current white list {string.Join(" , ", whiteList)}. Allowed host names: {string.Join(", ", _validHostNames)}");
            throw new UrlParserException(() => QPS.proxy_sessionestablishment_websocket_origin_not_allowed, 403);
        }

        public bool CheckForwarding(IConnectionData connectionData)
        {
            try
            {
                var proto = connectionData.Request.Headers.Forwarded.Proto;
                
                var forwardingHost = connectionData.Request.Headers.Forwarded.Host?.StripPort();
                var whiteList = connectionData.VirtualProxy?.Settings.WebsocketCrossOriginWhiteList ?? new string[] { };

                // A request without a forwarded host passes the host test, and then only the
                // protocol decides.
                if (forwardingHost == null || HostNameWhitelistValidator
                    .IsValidHostNameOrIp(forwardingHost, _validHostNames, whiteList))
                {
                    if (CheckProto(proto))
                    {
                        return true;
                    }
                }
            }
            catch 
            { }

            // Reached when either test fails or reading the headers throws, since the empty catch
            // swallows the exception.
            _auditLog.Warn(new AuditLogData(connectionData),
                $"Http request Forwarding is not allowed. Host: {connectionData.Request.Headers.Forwarded.Host}, Proto: {connectionData.Request.Headers.Forwarded.Proto}.");
            return false;
        }

        public bool CheckHost(IConnectionData connectionData)
        {
            try
            {
                var whiteList = connectionData.VirtualProxy?.Settings.WebsocketCrossOriginWhiteList ?? new string[] { };

                // StripPort removes any port, so the bare name is what gets compared.
                var hostName = connectionData.Request.Host?.StripPort();
                if (HostNameWhitelistValidator
                    .IsValidHostNameOrIp(hostName, _validHostNames, whiteList))
                {
                    return true;
                }
            }
            catch 
            { }

            _auditLog.Warn(new AuditLogData(connectionData),
                $"Http request Host is not allowed: {connectionData.Request.Host}.");
            return false;
        }

        /// <summary>
        /// Returns true with a null or empty targetUri when the query has none, since there is then
        /// nothing to reject; callers must test the out value as well as the result.
        /// </summary>
        public bool TryGetTargetUri(IConnectionData connectionData, out string targetUri)
        {
            string[] whitelist = null;
            targetUri = null;
            try
            {
                targetUri = connectionData.Request?.QueryString["targetUri"];
                if (string.IsNullOrEmpty(targetUri))
                {
                    return true;
                }

                // The value is decoded before parsing, so the host test sees the real target; a
                // value that doesn't parse as an absolute URI throws and falls through to the
                // failure path.
                targetUri = HttpResponder.DecodeLoginUri(targetUri);
                var uri = new Uri(targetUri);

                whitelist = connectionData.VirtualProxy?.Settings.WebsocketCrossOriginWhiteList ?? new string[] { };
                // Both the characters of the URI and its host must pass.
                if (UriCharacterValidator.Validate(uri) &&
                    HostNameWhitelistValidator.IsValidHostNameOrIp(uri.Host, _validHostNames,
                        whitelist))
                {
                    return true;
                }
            }
            catch 
            { }

            _auditLog.Warn(new AuditLogData(connectionData),
                $"TargetUri is invalid: '{targetUri}'. White list for allowed target URIs are configurable for the proxy service: Current white list {string.Join(" , ", whitelist ?? new string[0])}. Allowed host names:{string.Join(" , ", _validHostNames)}");
            targetUri = null;
            return false;
        }

        public bool TryGetRelayStateUri(IConnectionData connectionData, out Uri relayStateUri)
        {
            string[] whitelist = null;
            relayStateUri = null;
            try
            {
                // Any failure to read or parse the relay state, not only an unlisted host, ends in
                // the warning and a false result.
                var relayState = _samlSupport.GetRelayState(connectionData.Request);
                relayStateUri = new Uri(relayState);

                whitelist = connectionData.VirtualProxy?.Settings.WebsocketCrossOriginWhiteList ?? new string[] { };
                if (HostNameWhitelistValidator.IsValidHostNameOrIp(relayStateUri.Host, _validHostNames, whitelist))
                {
                    return true;
                }
            }
            catch
            {
            }

            _auditLog.Warn(new AuditLogData(connectionData),
                $"RelaySate is invalid: '{relayStateUri?.AbsoluteUri}'. White list for allowed target URIs are configurable for the proxy service: Current white list {string.Join(" , ", whitelist ?? new string[0])}. Allowed host names:{string.Join(" , ", _validHostNames)}");
            relayStateUri = null;
            return false;
        }

        public bool TryGetRawOrigin(IConnectionData connectionData, out string rawOrigin)
        {
            rawOrigin = connectionData.Request?.RawOrigin;
            if (string.IsNullOrEmpty(rawOrigin))
            {
                return false;
            }
            // Unlike the other checks, the raw origin is matched as a whole string against the
            // combined list, not by host name, using a current-culture case-insensitive
            // comparison.
            var whiteList = (connectionData.VirtualProxy?.Settings.WebsocketCrossOriginWhiteList ?? new string[] { })
                .Union(_validHostNames).ToList();

            // The origin is tried both as sent and with StripScheme applied.
            if (whiteList.Contains(rawOrigin, StringComparer.CurrentCultureIgnoreCase) ||
                whiteList.Contains(rawOrigin.StripScheme(), StringComparer.CurrentCultureIgnoreCase))
            {
                return true;
            }

            rawOrigin = null;
            return false;
        }

        private static bool CheckProto(string proto)
        {
            // The match is case-sensitive: "HTTPS" is refused, while a missing protocol passes.
            return proto == null || proto == "https" || proto == "http";
        }
    }
}
