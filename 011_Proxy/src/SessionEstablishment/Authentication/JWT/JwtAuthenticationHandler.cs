/*
 * Authenticates a request from a JWT sent as a Bearer token in its Authorization header, using the
 * virtual proxy's settings. GetAuthenticatedUser drives a fixed sequence: extract the token, then
 * read and check its header parameters. Next it verifies the signature with the configured
 * certificate while decoding the claims, and checks the time, audience and jti claims. Finally it
 * maps the claims to a user ID, a directory and session attributes. Failed checks log a warning or
 * error and throw AuthenticationHandlerException, while a missing Bearer header or a replayed
 * token returns null. Seen jti values are kept in the process-wide default MemoryCache until the
 * token's expiry plus the allowed clock skew.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using ModuleBase;

using Newtonsoft.Json;

using Proxy.Core.Connection;
using Proxy.Domain.Model;
using Proxy.Exceptions;
using Proxy.Util;

using Garvovex.Sense.Common.Communication.SAML;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Logging;

using IJwtUtils = Proxy.Util.IJwtUtils;

namespace Proxy.SessionEstablishment.Authentication.JWT
{
    [IoCSingleton]
    internal class JwtAuthenticationHandler : IJwtAuthenticationHandler
    {
        private readonly IJwtUtils _jwtUtils;
        private readonly IQSLog _systemLog;
        private readonly IQSLog _auditLog;

        /// <summary>
        /// MemoryCache.Default is shared by the whole process, so these jti keys sit beside any
        /// other entries stored there and outlive this instance.
        /// </summary>
        private MemoryCache _jtiCache = MemoryCache.Default;

        public JwtAuthenticationHandler(IQSLogManager logManager, IJwtUtils jwtUtils)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }
            if (jwtUtils == null)
            {
                throw new ArgumentNullException(nameof(jwtUtils));
            }

            // Two loggers: the Proxy facility for configuration errors and the Event facility for
            // the audit trail of rejected tokens.
            _systemLog = logManager.GetLogger(Facility.Proxy, System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
            _auditLog = logManager.GetLogger(Facility.Event, System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
            _jwtUtils = jwtUtils;
        }

        /// <summary>
        /// Returns null with isReplayedRequest false when there is no Bearer token, null with it
        /// true when the jti was already seen, and the user otherwise; rejected tokens surface as
        /// exceptions, not as null.
        /// </summary>
        public BaseUser GetAuthenticatedUser(IConnectionData connectionData, out bool isReplayedRequest)
        {
            isReplayedRequest = false;

            var token = GetToken(connectionData);
            if (token == null)
            {
                return null;
            }
            var headers = GetHeaders(connectionData, token);
            // Header checks come before DecodeToken, so a token with an unsupported alg is turned
            // away without loading the certificate.
            ValidateHeaderParameters(connectionData, headers);

            var claims = DecodeToken(connectionData, token);
            bool validJti;

            ValidateClaims(connectionData, claims, out validJti);

            // All claim checks run before the replay flag is used, so a replayed token that also
            // fails exp, nbf or aud throws instead of being reported as replayed.
            isReplayedRequest = !validJti;
            if (isReplayedRequest == false)
            {
                return GetUserAndAttributes(connectionData, claims);
            }
            return null;
        }

        private string GetToken(IConnectionData connectionData)
        {
            // A missing header, or one not starting with Bearer in any letter case, yields null,
            // telling the caller this is not a JWT request; only a Bearer header with nothing
            // after it is an error.
            if (connectionData.Request.Headers.ContainsKey("Authorization"))
            {
                var authorizationHeaderValue = connectionData.Request.Headers["Authorization"];
                if (authorizationHeaderValue.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase))
                {
                    var jwtTokenString = authorizationHeaderValue.Substring("Bearer".Length).Trim();
                    if (string.IsNullOrEmpty(jwtTokenString))
                    {
                        _auditLog.Warn(new AuditLogData(connectionData), "No valid JWT token found in the HTTP Authorization header");
                        // The parameterless exception leaves HttpErrorCode at 0 and the message
                        // empty, as every throw in this class does; the detail goes only to the
                        // log.
                        throw new AuthenticationHandlerException();
                    }
                    return jwtTokenString;
                }
            }
            return null;
        }

        private Dictionary<string, object> GetHeaders(IConnectionData connectionData, string token)
        {
            try
            {
                // Reads the header segment without checking the signature; any parse failure
                // becomes an authentication error.
                return Jose.JWT.Headers<Dictionary<string, object>>(token);
            }
            catch (Exception)
            {
                _auditLog.Warn(new AuditLogData(connectionData), "Not able to read headers from JWT");
                throw new AuthenticationHandlerException();
            }
        }

        private void ValidateHeaderParameters(IConnectionData connectionData, Dictionary<string, object> headers)
        {
            //validate alg
            string alg;
            try
            {
                // A missing key, a null value and an empty string all land in the catch below and
                // are reported alike.
                alg = headers["alg"].ToString();
                if (String.IsNullOrEmpty(alg))
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                _auditLog.Warn(new AuditLogData(connectionData), "No valid alg parameter specified in the JWT header");
                throw new AuthenticationHandlerException();
            }

            // Only RSA signatures are accepted, and the names compare case-sensitively, so "rs256"
            // is rejected.
            if (alg != "RS256" && alg != "RS384" && alg != "RS512")
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "Unsupported signing algorithm specified in the JWT: {0}", alg);
                throw new AuthenticationHandlerException();
            }

            //validate crit
            if (headers.ContainsKey("crit"))
            {
                // Only the presence of each parameter named in crit is checked: a list is checked
                // element by element, and any other value is checked as a single name.
                object crit = headers["crit"];
                if (crit == null)
                {
                    _auditLog.Warn(new AuditLogData(connectionData), "Crit parameter specified in the JWT header but it's value is invalid");
                    throw new AuthenticationHandlerException();
                }

                IList criti = crit as IList;
                if (criti != null)
                {
                    foreach (var critiItem in criti)
                    {
                        try
                        {
                            // The AuthenticationHandlerException thrown below is caught by this
                            // loop's own catch, so a missing parameter logs both the specific
                            // warning and the generic invalid-value warning before a new exception
                            // is thrown.
                            if (!headers.ContainsKey(critiItem.ToString()))
                            {
                                _auditLog.WarnFormat(new AuditLogData(connectionData), "Critical parameter \"{0}\" specified in crit parameter is missing from the JWT header", critiItem.ToString());
                                throw new AuthenticationHandlerException();
                            }
                        }
                        catch (Exception)
                        {
                            _auditLog.Warn(new AuditLogData(connectionData), "Crit parameter specified in the JWT header but it's value is invalid");
                            throw new AuthenticationHandlerException();
                        }
                    }
                }
                else
                {
                    try
                    {
                        if (!headers.ContainsKey(crit.ToString()))
                        {
                            _auditLog.WarnFormat(new AuditLogData(connectionData), "Critical parameter \"{0}\" specified in crit parameter is missing from the JWT header", crit.ToString());
                            throw new AuthenticationHandlerException();
                        }
                    }
                    catch (Exception)
                    {
                        _auditLog.Warn(new AuditLogData(connectionData), "Crit parameter specified in the JWT header but it's value is invalid");
                        throw new AuthenticationHandlerException();
                    }
                }
            }
        }

        private Dictionary<string, object> DecodeToken(IConnectionData connectionData, string token)
        {
            if (string.IsNullOrEmpty(connectionData.VirtualProxy.Settings.JwtPublicKeyCertificate))
            {
                _systemLog.Error(new AuditLogData(connectionData), "JWT public key certificate not set for this virtual proxy");
                throw new AuthenticationHandlerException();
            }

            try
            {
                // The configured certificate text is passed to X509Certificate2 as ASCII bytes,
                // and only its public key is used.
                var cert = new X509Certificate2(Encoding.ASCII.GetBytes(connectionData.VirtualProxy.Settings.JwtPublicKeyCertificate));
                var publicKey = cert.PublicKey.Key as RSACryptoServiceProvider;

                // Decode verifies the signature with the public key while returning the claims;
                // any exception from building the certificate or from Decode is reported the same
                // way below.
                return Jose.JWT.Decode<Dictionary<string, object>>(token, publicKey);
            }
            catch (Exception)
            {
                _auditLog.Warn(new AuditLogData(connectionData), "Not able to decode the JWT");
                throw new AuthenticationHandlerException();
            }
        }

        /// <summary>
        /// Only exp, nbf, aud and jti are checked, and only when present, so a token without exp is
        /// never rejected as expired here; the first failing check throws and ends the loop.
        /// </summary>
        private void ValidateClaims(IConnectionData connectionData, Dictionary<string, object> payload, out bool validJti)
        {
            validJti = true;

            foreach (var kv in payload)
            {
                switch (kv.Key)
                {
                    case "exp":
                        ValidateExpClaim(connectionData, kv.Value);
                        break;
                    case "nbf":
                        ValidateNbfClaim(connectionData, kv.Value);
                        break;
                    case "aud":
                        ValidateAudClaim(connectionData, kv.Value);
                        break;
                    // The cache entry is added as soon as the jti key is reached, so it remains
                    // even when a claim visited afterwards throws.
                    case "jti":
                        // perform replay attack detection
                        validJti = validJti && ValidateJtiClaim(kv.Value, payload);
                        break;
                }
            }
        }

        private void ValidateExpClaim(IConnectionData connectionData, object exp)
        {
            long expValue;
            try
            {
                // Convert.ToInt64 accepts integers, numeric strings and floating values, which it
                // rounds; anything else is reported as invalid.
                expValue = Convert.ToInt64(exp, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains exp claim with invalid value: {0}", exp);
                throw new AuthenticationHandlerException();
            }

            if (expValue < 0)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains exp claim with negative value: {0}", exp);
                throw new AuthenticationHandlerException();
            }

            DateTime now = DateTime.UtcNow;
            DateTime expTime;

            try
            {
                expTime = _jwtUtils.FromUnixTime(expValue);
            }
            catch (ArgumentOutOfRangeException)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains exp claim with invalid value: {0}", exp);
                throw new AuthenticationHandlerException();
            }

            // Rejected when now minus the skew is at or past exp: with a 60 s skew and exp
            // 12:00:00, the token passes at 12:00:59 and fails from 12:01:00 on.
            if (now.Subtract(_jwtUtils.MaxClockSkew).CompareTo(expTime) >= 0)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT expired at: {0}, max clock skew: {1}s", FormatDateTime(expTime), _jwtUtils.MaxClockSkew.TotalSeconds);
                throw new AuthenticationHandlerException();
            }
        }

        private void ValidateNbfClaim(IConnectionData connectionData, object nbf)
        {
            long nbfValue;
            try
            {
                nbfValue = Convert.ToInt64(nbf, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains nbf claim with invalid value: {0}", nbf);
                throw new AuthenticationHandlerException();
            }

            if (nbfValue < 0)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains nbf claim with negative value: {0}", nbf);
                throw new AuthenticationHandlerException();
            }

            DateTime now = DateTime.UtcNow;
            DateTime nbfTime;
            try
            {
                nbfTime = _jwtUtils.FromUnixTime(nbfValue);
            }
            catch (ArgumentOutOfRangeException)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains nbf claim with invalid value: {0}", nbf);
                throw new AuthenticationHandlerException();
            }

            // Rejected only when now plus the skew is still before nbf: with a 60 s skew and nbf
            // 12:01:00, a request at 12:00:00 passes and one at 11:59:59 fails.
            if (now.Add(_jwtUtils.MaxClockSkew).CompareTo(nbfTime) < 0)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT is not valid before: {0}, max clock skew: {1}s", FormatDateTime(nbfTime), _jwtUtils.MaxClockSkew.TotalSeconds);
                throw new AuthenticationHandlerException();
            }
        }

        private void ValidateAudClaim(IConnectionData connectionData, object aud)
        {
            if (aud == null)
            {
                _auditLog.Warn(new AuditLogData(connectionData), "JWT contains aud claim with invalid value");
                throw new AuthenticationHandlerException();
            }
            if (String.IsNullOrEmpty(aud.ToString()))
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains aud claim with invalid value: {0}", aud);
                throw new AuthenticationHandlerException();
            }
            var expectedAudience = connectionData.VirtualProxy.Settings.JwtAudience;
            // An unset JwtAudience accepts any non-empty aud; otherwise the aud text must equal
            // it, ignoring case.
            if (String.IsNullOrEmpty(expectedAudience) || aud.ToString().Equals(expectedAudience, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains aud claim with invalid value: {0}", aud);
            throw new AuthenticationHandlerException();
        }

        private bool ValidateJtiClaim(object jti, Dictionary<string, object> payload)
        {
            var jtiValue = jti.ToString();
            // An empty jti skips replay detection and counts as valid.
            if (String.IsNullOrEmpty(jtiValue))
            {
                return true;
            }

            object aud;
            payload.TryGetValue("aud", out aud);
            object iss;
            payload.TryGetValue("iss", out iss);
            object exp;
            payload.TryGetValue("exp", out exp);

            // iss and aud scope the jti, and a missing one leaves an empty segment: jti abc with
            // aud web and no iss gives "abc__web".
            string jtiCompoundKey = jtiValue + "_" + (iss?.ToString()) + "_" + (aud?.ToString());

            if (_jtiCache.Contains(jtiCompoundKey))
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (exp != null)
            {
                try
                {
                    // The entry lives until exp plus the skew, the moment ValidateExpClaim starts
                    // rejecting the token, so a replay is detected for as long as the token is
                    // otherwise accepted; without a usable exp the window is now plus the skew.
                    now = _jwtUtils.FromUnixTime(Convert.ToInt64(exp, CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    now = DateTime.UtcNow;
                }
            }
            // Add does not overwrite an existing key; the stored value is only the expiry text and
            // is not read back in this class.
            _jtiCache.Add(jtiCompoundKey, now.ToString(CultureInfo.InvariantCulture), now.Add(_jwtUtils.MaxClockSkew));
            return true;
        }

        private static string FormatDateTime(DateTime dt)
        {
            return dt.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
        }

        private BaseUser GetUserAndAttributes(IConnectionData connectionData, Dictionary<string, object> payload)
        {
            try
            {
                // Each getter throws AuthenticationHandlerException on missing data; that is not
                // an ArgumentException, so it passes the catch below untouched.
                var user = new BaseUser
                {
                    UserId = GetUserIdAttributeValue(connectionData, payload),
                    UserDirectory = GetUserDirectoryAttributeValue(connectionData, payload),
                    Attributes = GetSessionAttributes(connectionData, payload)
                };

                return user;
            }
            catch (ArgumentException e)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "User cannot be created because of the following argument error: {0}", e.Message);
                throw new AuthenticationHandlerException();
            }
        }

        private string GetUserIdAttributeValue(IConnectionData connectionData, Dictionary<string, object> payload)
        {
            try
            {
                // The claim name comes from JwtAttributeUserId; a missing claim and a null value
                // both fail inside the try.
                var jwtSubValue = payload[connectionData.VirtualProxy.Settings.JwtAttributeUserId]; // the id of the authenitcating party

                return jwtSubValue.ToString();
            }
            catch (Exception)
            {
                _auditLog.Warn(new AuditLogData(connectionData), "JWT mandatory attribute for user ID is missing");
                LogAllAttributes(connectionData, payload);
                throw new AuthenticationHandlerException();
            }
        }

        private string GetUserDirectoryAttributeValue(IConnectionData connectionData, Dictionary<string, object> payload)
        {
            try
            {
                var jwtAttribute = connectionData.VirtualProxy.Settings.JwtAttributeUserDirectory;
                // A setting matching SAML_ATTRIBUTE_CONSTANT_VALUE_PATTERN is a constant: its
                // first and last characters are dropped and the rest is used as the directory
                // itself, without reading any claim.
                if (SamlConstants.SAML_ATTRIBUTE_CONSTANT_VALUE_PATTERN.IsMatch(jwtAttribute))
                {
                    return jwtAttribute.Substring(1, jwtAttribute.Length - 2);
                }
                else
                {
                    return payload[jwtAttribute].ToString();
                }
            }
            catch (Exception)
            {
                _auditLog.Warn(new AuditLogData(connectionData), "JWT mandatory attribute for user directory is missing");
                LogAllAttributes(connectionData, payload);
                throw new AuthenticationHandlerException();
            }
        }

        private IList<SessionUserAttribute> GetSessionAttributes(IConnectionData connectionData, Dictionary<string, object> payload)
        {
            IList<SessionUserAttribute> sessionAttributeMap = new List<SessionUserAttribute>();

            // A map item may contribute several attributes, because a list claim yields one
            // SessionUserAttribute per element under the same SenseAttribute name.
            foreach (var jwtAttributeMapItem in connectionData.VirtualProxy.Settings.JwtAttributeMap)
            {
                var attributeValues = GetAttributeValues(payload, jwtAttributeMapItem);
                if (attributeValues.Any())
                {
                    foreach (var attributeValue in attributeValues)
                    {
                        sessionAttributeMap.Add(new SessionUserAttribute(jwtAttributeMapItem.SenseAttribute, attributeValue));
                    }
                }
                else if (jwtAttributeMapItem.IsMandatory)
                {
                    // Only mandatory items stop authentication; an optional item that is missing
                    // or empty is just logged at debug level.
                    _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT mandatory attribute with name \"{0}\" is missing", jwtAttributeMapItem.JwtAttribute);
                    LogAllAttributes(connectionData, payload);
                    throw new AuthenticationHandlerException();
                }
                else
                {
                    _auditLog.DebugFormat(new AuditLogData(connectionData), "JWT attribute with name \"{0}\" is missing", jwtAttributeMapItem.JwtAttribute);
                }
            }
            return sessionAttributeMap;
        }

        private List<string> GetAttributeValues(Dictionary<string, object> payload, VirtualProxyConfigJwtAttributeMapItem jwtAttributeMapItem)
        {
            var attributeValues = new List<string>();
            object attribute;

            try
            {
                // Same constant convention as for the user directory: a matching name supplies its
                // own inner text as the single value.
                if (SamlConstants.SAML_ATTRIBUTE_CONSTANT_VALUE_PATTERN.IsMatch(jwtAttributeMapItem.JwtAttribute))
                {
                    attribute = jwtAttributeMapItem.JwtAttribute.Substring(1, jwtAttributeMapItem.JwtAttribute.Length - 2);
                }
                else
                {
                    attribute = payload[jwtAttributeMapItem.JwtAttribute];
                }
            }
            catch (Exception)
            {
                // A claim absent from the payload gives an empty list, which GetSessionAttributes
                // treats as missing.
                return attributeValues;
            }

            // A null claim value or an empty list claim also ends with an empty list.
            if (attribute is IList)
            {
                attributeValues.AddRange((attribute as IList).Cast<object>().Select(value => value.ToString()));
            }
            else if (attribute != null)
            {
                attributeValues.Add(attribute.ToString());
            }
            return attributeValues;
        }

        private void LogAllAttributes(IConnectionData connectionData, Dictionary<string, object> payload)
        {
            StringBuilder allAttributesBuilder = new StringBuilder();
            foreach (var kv in payload)
            {
                // Builds one bracketed group per claim, dropping null list elements: sub u1 and
                // groups [a, b] give "[Name='sub', Value='u1'] [Name='groups', Value='a',
                // Value='b'] ".
                string jwtAttributeName = string.IsNullOrEmpty(kv.Key) ? string.Empty : string.Format(CultureInfo.InvariantCulture, "Name='{0}', ", kv.Key);

                List<string> jwtAttributeValues = new List<string>();
                IList jwtAttributeValuesList = kv.Value as IList;
                if (jwtAttributeValuesList != null)
                {
                    jwtAttributeValues.AddRange((jwtAttributeValuesList).Cast<object>().Where(value => value != null).Select(value => value.ToString()));
                }
                else if (kv.Value != null)
                {
                    jwtAttributeValues.Add(kv.Value.ToString());
                }

                string jwtValues = "";
                for (int i = 0; i < jwtAttributeValues.Count; i++)
                {
                    jwtValues += string.Format(CultureInfo.InvariantCulture, "Value='{0}'{1}", jwtAttributeValues[i], i + 1 < jwtAttributeValues.Count ? ", " : "");
                }

                allAttributesBuilder.AppendFormat(CultureInfo.InvariantCulture, "[{0}{1}] ", jwtAttributeName, jwtValues);
            }
            _auditLog.InfoFormat(new AuditLogData(connectionData), "Existing JWT attributes: {0}", allAttributesBuilder.ToString());
        }
    }
}
