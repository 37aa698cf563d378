/*
 * Acts as the SAML service provider for one virtual proxy. It builds signed redirect URIs that
 * send login and logout requests to the IdP, and it parses and checks the IdP's login and logout
 * responses. For logins it turns the single accepted assertion into a SamlUser with mapped
 * attributes. IdP metadata is parsed lazily into IdpEntityDescriptor the first time it is used,
 * and it stays null when the proxy is not set to SAML or the metadata is empty or cannot be
 * parsed. Login handling runs in a fixed order: a subpath and relay-state check, response parsing,
 * a status check, assertion selection under the encryption and signing rules, expiry, attributes,
 * and then Single Logout data. Logout request IDs are recorded in a list shared with timer
 * callbacks, and each one can be consumed by at most one matching response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Autofac.Features.OwnedInstances;
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
using ModuleBase;
using Proxy.Core.Connection;
using Proxy.Core.Connection.Validation;
using Proxy.Domain.Model;
using Proxy.Exceptions;
using Proxy.Localization;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Common.Communication.SAML;
using Garvovex.Sense.Common.Timers;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    /// <summary>
    /// The handler's only per-instance state is the lazily parsed IdP descriptor and the logout
    /// request ID tracker. Everything else comes from injected services and virtual proxy settings
    /// that are read on each call.
    /// </summary>
    internal class SamlAuthenticationHandler : ISamlAuthenticationHandler
    {
        private readonly IVirtualProxy _virtualProxy;
        private readonly IClientTargetUriMap _clientTargetUriMap;
        private readonly IProxyConfiguration _proxyConfiguration;
        private readonly IEntityDescriptorFactory _entityDescriptorFactory;
        private readonly ISamlSupport _samlSupport;
        private readonly IConnectionDataValidator _connectionDataValidator;
        private readonly IQSLog _systemLog;
        private readonly IQSLog _auditLog;
        /// <summary>
        /// This is read only through IdpEntityDescriptor, so metadata is parsed at first use rather
        /// than at construction. The parsed result, including null, is then reused for the
        /// handler's lifetime.
        /// </summary>
        private readonly Lazy<IEntityDescriptor> _idpEntityDescriptor;
        /// <summary>
        /// This is created directly in the constructor rather than resolved from the container, so
        /// its logout ID list belongs to this handler instance.
        /// </summary>
        public SamlCleanLogoutRequestIDs SamlCleanLogoutRequestId { get; }

        private IEntityDescriptor IdpEntityDescriptor => _idpEntityDescriptor.Value;

        public SamlAuthenticationHandler(
            IQSLogManager logManager,
            IVirtualProxy virtualProxy,
            IClientTargetUriMap clientTargetUriMap,
            IProxyConfiguration proxyConfiguration,
            IEntityDescriptorFactory entityDescriptorFactory,
            ISamlSupport samlSupport,
            IConnectionDataValidator connectionDataValidator,
            Func<WrappedTimerParameters, Owned<IWrappedTimer>> wrappedTimerFactory
        )
        {
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }

            if (wrappedTimerFactory == null)
            {
                throw new ArgumentNullException("wrappedTimerFactory");
            }

            // The system log records configuration problems such as missing IdP metadata. The
            // audit log records per-request authentication outcomes tied to the connection data.
            _systemLog = logManager.GetLogger(Facility.System, MethodInfo.GetCurrentMethod().DeclaringType);
            _auditLog = logManager.GetLogger(Facility.Audit, MethodInfo.GetCurrentMethod().DeclaringType);
            _virtualProxy = virtualProxy ?? throw new ArgumentNullException(nameof(virtualProxy));
            _clientTargetUriMap = clientTargetUriMap ?? throw new ArgumentNullException(nameof(clientTargetUriMap));
            _proxyConfiguration = proxyConfiguration ?? throw new ArgumentNullException(nameof(proxyConfiguration));
            _entityDescriptorFactory = entityDescriptorFactory ?? throw new ArgumentNullException(nameof(entityDescriptorFactory));
            _samlSupport = samlSupport ?? throw new ArgumentNullException(nameof(samlSupport));
            _connectionDataValidator = connectionDataValidator ?? throw new ArgumentNullException(nameof(connectionDataValidator));

            _idpEntityDescriptor = new Lazy<IEntityDescriptor>(() =>
            {
                try
                {
                    return GetSamlEntityDescriptor();
                }
                catch (MultipleIdpSsoDescriptorException)
                {
                    // This rethrows the exception with the localized settings message, so callers
                    // that touch IdpEntityDescriptor see that message instead of the one from the
                    // parser.
                    throw new MultipleIdpSsoDescriptorException(QPS.proxy_settings_saml_multiple_idp_sso_descriptors);
                }
            });

            SamlCleanLogoutRequestId =
                new SamlCleanLogoutRequestIDs(wrappedTimerFactory, logManager);
        }

        /// <summary>
        /// This resolves where the browser goes after login, in order of preference: a stored
        /// target URI keyed by the relay state, then a relay-state URI accepted by the connection
        /// validator, and finally the hub path under the SAML host URI.
        /// </summary>
        public Uri GetRelayStateUri(IConnectionData connectionData)
        {
            var clientRequestedRelayState = _samlSupport.GetRelayState(connectionData.Request);
            // The stored entry is removed on lookup, so a second response carrying the same relay
            // state falls through to the validator or the hub.
            var targetUri = _clientTargetUriMap.GetAndRemoveTargetUri(clientRequestedRelayState);
            if (targetUri != null)
            {
                // Only the host is replaced, with the request's Host header after the regex strips
                // a trailing port. For example, "proxyhost:443" becomes "proxyhost", and the
                // scheme, port and path of the stored URI are kept.
                var uriBuilder = new UriBuilder(targetUri) { Host = Regex.Replace(connectionData.Request.Host, @":[0-9]+$", string.Empty) };
                return uriBuilder.Uri;
            }

            // Check if there is a target url after authentication, in the request.
            if (_connectionDataValidator.TryGetRelayStateUri(connectionData, out targetUri))
            {
                return targetUri;
            }

            // The warning is written only when the client actually sent a relay state that could
            // not be resolved. An empty or missing relay state goes to the hub silently.
            if (!string.IsNullOrEmpty(clientRequestedRelayState))
            {
                _auditLog.Warn(new AuditLogData(connectionData),
                    $"The RelayState is not a valid URI or is not part of the websocket whitelist. The user will be redirected to the hub.");
            }
            // Use hub as a replacement for the prefix/vproxy
            return connectionData.Request.CreateUriBuilder(connectionData.VirtualProxy.Settings.SamlHostUri, "hub", true).Uri;
        }

        /// <summary>
        /// This returns null, after logging, when no IdP metadata is available. Otherwise it builds
        /// an AuthnRequest and hands it to ISamlSupport, which produces the HTTP-Redirect URI
        /// signed with the proxy's SSL browser certificate key.
        /// </summary>
        public Uri GetRedirectToIdpUri(string relayState)
        {
            if (IdpEntityDescriptor == null)
            {
                _systemLog.Error("There is no SAML IdP configuration set up");
                return null;
            }

            var singleSignOnServiceUri = IdpEntityDescriptor.HttpRedirectLocation;
            // AssertionConsumerServiceIndex depends on the IdP metadata: it is 2 when an HTTP-POST
            // location is present and 1 otherwise.
            var request = new AuthnRequest
            {
                Issuer = new Issuer { NameIdentifier = _virtualProxy.Settings.SamlEntityId },
                AssertionConsumerServiceIndex = IdpEntityDescriptor.HttpPostLocation != null ? 2 : 1,
                AttributeConsumingServiceIndex = 1,
                Destination = singleSignOnServiceUri
            };

            // GetSigningAlgorithm returns null for any enum value other than SHA1 and SHA256, and
            // that null is passed through to the signing call.
            return _samlSupport.GetRequestRedirectUri(singleSignOnServiceUri, request, relayState,
                _proxyConfiguration.ProxySettings.SslBrowserCert.PrivateKey,
                GetSigningAlgorithm(_virtualProxy.Settings.SamlAttributeSigningAlgorithm));
        }

        /// <summary>
        /// This builds a LogoutRequest for the NameID and session index saved at login. It
        /// registers the request's ID before returning the signed single-logout redirect URI.
        /// </summary>
        public Uri GetRedirectToIdpUriLogout(string relayState, NameID nameId, SessionIndex sessionIndex)
        {
            if (IdpEntityDescriptor == null)
            {
                _systemLog.Error("There is no SAML IdP configuration set up");
                return null;
            }

            var singleLogoutServiceUri = IdpEntityDescriptor.HttpRedirectLocationSingleLogout;
            var request = new LogoutRequest
            {
                Issuer = new Issuer { NameIdentifier = _virtualProxy.Settings.SamlEntityId },
                Destination = singleLogoutServiceUri,
                NameID = nameId,
                SessionIndexes = new List<SessionIndex> { sessionIndex }
            };

            // Keep track of the logoutRequest sends to IDP, so that
            // we can determine if the next logout response is valid or not.
            lock (SamlCleanLogoutRequestId.LogoutRequestIdList)
            {
                // The list is changed under its own lock because ConsumeLogoutRequestId and the
                // tracker's timer callback remove entries from other threads.
                SamlCleanLogoutRequestId.LogoutRequestIdList.Add(request.ID);
            }
            // This must come after the Add: the tracker only starts its one-minute removal timer
            // when it finds the ID in the list. Called first, it would schedule nothing, and the
            // ID would stay until a response consumed it.
            SamlCleanLogoutRequestId.PendingCleanSamlLogoutRequestId(request.ID);

            return _samlSupport.GetRequestRedirectUriLogout(singleLogoutServiceUri, request, relayState,
                _proxyConfiguration.ProxySettings.SslBrowserCert.PrivateKey,
                GetSigningAlgorithm(_virtualProxy.Settings.SamlAttributeSigningAlgorithm));
        }

        /// <summary>
        /// This returns null when the request is not on the SSO subpath or no SAML response could
        /// be read. Every validation failure throws AuthenticationHandlerException, after audit
        /// logging. Otherwise it returns the SamlUser built from the accepted assertion.
        /// </summary>
        public BaseUser GetAuthenticatedUser(IConnectionData connectionData)
        {
            if (connectionData.Request.ProxySubpath != ProxySubpath.Sso)
            {
                return null;
            }

            if (IdpEntityDescriptor == null)
            {
                _systemLog.Error("There is no SAML IdP configuration set up");
                throw new AuthenticationHandlerException();
            }

            // A GET, the redirect binding, must carry a relay state. A POST without one is allowed
            // through to the later signing checks.
            if (_samlSupport.GetRelayState(connectionData.Request) == null && connectionData.Request.Headers.Verb == "GET")
            {
                _auditLog.Warn(new AuditLogData(connectionData), "SAML GET request invalid format");
                throw new AuthenticationHandlerException();
            }

            SAMLResponse samlResponse;
            try
            {
                // For a GET, ISamlSupport reads the response from the query string using the
                // metadata signing certificates. For a POST, it reads the form body. Any parsing
                // exception is audited and becomes AuthenticationHandlerException.
                samlResponse = connectionData.Request.Headers.Verb == "GET"
                    ? _samlSupport.GetResponseFromRedirectUri(connectionData.Request.Uri, IdpEntityDescriptor.SigningCertificates)
                    : _samlSupport.GetResponseFromPost(connectionData.Request);
            }
            catch (Exception exception)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), exception.Message);
                throw new AuthenticationHandlerException();
            }

            // A missing response is not treated as a failure; the caller gets null, just as it
            // does for non-SSO requests.
            if (samlResponse == null)
            {
                return null;
            }

            // Only the exact SAML 2.0 Success status URN is accepted. The subordinate code is
            // logged as an empty string when the IdP sends none.
            if (samlResponse.Status.StatusCode.Code != "urn:oasis:names:tc:SAML:2.0:status:Success")
            {
                var statusCode = samlResponse.Status.StatusCode.Code;
                var subStatusCode = samlResponse.Status.StatusCode.SubordinateStatusCode != null
                    ? samlResponse.Status.StatusCode.SubordinateStatusCode.Code
                    : "";
                _auditLog.InfoFormat(new AuditLogData(connectionData),
                    "The Identity Provider failed authentication. StatusCode={0}, SubordinateStatusCode={1}", statusCode, subStatusCode);
                throw new AuthenticationHandlerException();
            }

            SAMLAssertion assertion;
            try
            {
                // The AuthenticationHandlerException thrown for a null assertion is also caught by
                // the catch below. It is audited a second time and replaced by a new
                // AuthenticationHandlerException.
                assertion = GetAssertion(connectionData, samlResponse);
                if (assertion == null)
                {
                    _auditLog.WarnFormat(new AuditLogData(connectionData), "SAML response without any assertion");
                    throw new AuthenticationHandlerException();
                }
            }
            catch (Exception exception)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), exception.Message);
                throw new AuthenticationHandlerException();
            }

            // Expiry is checked only after the assertion has passed the encryption and signature
            // rules in GetAssertion.
            ValidateAssertionExpirationTime(connectionData, assertion);
            SamlUser user;

            try
            {
                user = GetUserAndAttributes(connectionData, assertion);
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException is turned into a 400 Bad Request. The exceptions
                // GetUserAndAttributes throws itself for missing mandatory attributes propagate
                // unchanged.
                _auditLog.Warn(new AuditLogData(connectionData), "Unexpected error getting the user and attributes", exception);
                throw new AuthenticationHandlerException(() => QPS.proxy_communication_http_reason_phrase_400, (int)HttpStatusCode.BadRequest, exception);
            }

            // With Single Logout enabled, the NameID and the session index of the first
            // authentication statement are kept on the user, because GetRedirectToIdpUriLogout
            // needs them later.
            if (connectionData.VirtualProxy.Settings.SamlSlo)
            {
                user.NameId = assertion.Subject.NameID;
                user.SessionIndex = new SessionIndex(assertion.GetAuthenticationStatements().FirstOrDefault()?.SessionIndex);

                if (user.SessionIndex == null)
                {
                    _auditLog.WarnFormat(new AuditLogData(connectionData), "IdP session index for userId: {0} is null", user.UserId);
                }

                if (user.NameId == null)
                {
                    _auditLog.WarnFormat(new AuditLogData(connectionData), "The IdP did not send NameId attribute for userId: {0}. Your IdP needs to be reconfigured in order SAML Single Logout to work", user.UserId);
                }
            }

            return user;
        }

        /// <summary>
        /// The check is skipped when the assertion has no Conditions. Otherwise the assertion must
        /// be within its validity window, allowing for ISamlSupport.MaxClockSkew.
        /// </summary>
        private void ValidateAssertionExpirationTime(IConnectionData connectionData, SAMLAssertion assertion)
        {
            if (assertion?.Conditions != null && !assertion.Conditions.IsWithinTimePeriod(_samlSupport.MaxClockSkew))
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "SAML assertion is expired");
                throw new AuthenticationHandlerException();
            }
        }

        /// <summary>
        /// This succeeds at most once per ID. The check and the removal happen under one lock, so
        /// two concurrent responses with the same InResponseTo cannot both succeed. IDs that were
        /// never issued, already consumed, or removed by the one-minute timer return false.
        /// </summary>
        public bool ConsumeLogoutRequestId(LogoutResponse logoutResponse)
        {
            lock (SamlCleanLogoutRequestId.LogoutRequestIdList)
            {
                if (!SamlCleanLogoutRequestId.LogoutRequestIdList.Contains(logoutResponse.InResponseTo))
                {
                    return false;
                }

                SamlCleanLogoutRequestId.LogoutRequestIdList.Remove(logoutResponse.InResponseTo);
                return true;
            }
        }

        /// <summary>
        /// Unlike GetAuthenticatedUser, this returns null after auditing any parsing failure
        /// instead of throwing, so the caller must handle null.
        /// </summary>
        public LogoutResponse GetLogoutResponse(IConnectionData connectionData)
        {
            LogoutResponse samlLogoutResponse;
            try
            {
                samlLogoutResponse = connectionData.Request.Headers.Verb == "GET"
                    ? _samlSupport.GetLogoutResponseFromRedirectUri(connectionData.Request.Uri, IdpEntityDescriptor.SigningCertificates)
                    : _samlSupport.GetLogoutResponseFromPost(connectionData.Request);
            }
            catch (Exception exception)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), exception.Message);
                return null;
            }

            return samlLogoutResponse;
        }

        /// <summary>
        /// The user ID and user directory are mandatory, and either one missing throws after every
        /// received attribute is dumped to the audit log. Each attribute map entry adds one
        /// SessionUserAttribute per value, in map order then value order. A missing optional
        /// attribute is only logged at debug level.
        /// </summary>
        private SamlUser GetUserAndAttributes(IConnectionData connectionData, SAMLAssertion assertion)
        {
            var user = new SamlUser();
            IList<SessionUserAttribute> userAttributes = new List<SessionUserAttribute>();

            var userId = GetAttributeValue(assertion, _virtualProxy.Settings.SamlAttributeUserId);
            if (string.IsNullOrEmpty(userId))
            {
                _auditLog.Warn(new AuditLogData(connectionData), "SAML mandatory attribute for user ID is missing");
                LogAllAttributes(connectionData, assertion);
                throw new AuthenticationHandlerException();
            }
            user.UserId = userId;

            var userDirectory = GetAttributeValue(assertion, _virtualProxy.Settings.SamlAttributeUserDirectory);
            if (string.IsNullOrEmpty(userDirectory))
            {
                _auditLog.Warn(new AuditLogData(connectionData), "SAML mandatory attribute for user directory is missing");
                LogAllAttributes(connectionData, assertion);
                throw new AuthenticationHandlerException();
            }
            user.UserDirectory = userDirectory;

            foreach (var mapItem in _virtualProxy.Settings.SamlAttributeMap)
            {
                var attrValues = GetAttributeValues(assertion, mapItem.SamlAttribute);
                if (attrValues.Any())
                {
                    foreach (var attrValue in attrValues)
                    {
                        userAttributes.Add(new SessionUserAttribute(mapItem.SenseAttribute, attrValue));
                    }
                }
                else
                {
                    if (mapItem.IsMandatory)
                    {
                        _auditLog.WarnFormat(new AuditLogData(connectionData), "SAML mandatory attribute with name \"{0}\" is missing", mapItem.SamlAttribute);
                        LogAllAttributes(connectionData, assertion);
                        throw new AuthenticationHandlerException();
                    }
                    _auditLog.DebugFormat(new AuditLogData(connectionData), "SAML attribute with name \"{0}\" is missing", mapItem.SamlAttribute);
                }
            }

            user.Attributes = userAttributes;

            return user;
        }

        /// <summary>
        /// A name matching the constant-value pattern is used as a literal instead of an attribute
        /// lookup, with its first and last characters dropped. For example, a 9-character name
        /// yields its 7 inner characters.
        /// </summary>
        private string GetAttributeValue(SAMLAssertion assertion, string attributeName)
        {
            if (SamlConstants.SAML_ATTRIBUTE_CONSTANT_VALUE_PATTERN.IsMatch(attributeName))
            {
                return attributeName.Substring(1, attributeName.Length - 2);
            }

            return _samlSupport.GetAttributeValue(assertion, attributeName);
        }

        /// <summary>
        /// This follows the same literal rule as GetAttributeValue, but returns the literal as a
        /// one-element array.
        /// </summary>
        private string[] GetAttributeValues(SAMLAssertion assertion, string attributeName)
        {
            if (!SamlConstants.SAML_ATTRIBUTE_CONSTANT_VALUE_PATTERN.IsMatch(attributeName))
            {
                return _samlSupport.GetAttributeValues(assertion, attributeName);
            }

            return new[] { attributeName.Substring(1, attributeName.Length - 2) };
        }

        /// <summary>
        /// This writes one audit entry listing every received attribute as "[Name='n',
        /// FriendlyName='f', Value='a', Value='b'] ". Values are looked up by Name, or by
        /// FriendlyName when Name is empty. It is only called just before a missing-attribute
        /// failure is thrown.
        /// </summary>
        private void LogAllAttributes(IConnectionData connectionData, SAMLAssertion assertion)
        {
            var logStringBuilder = new StringBuilder();
            assertion.GetAttributeStatements().ForEach(attrStatement =>
            {
                foreach (SAMLAttribute attribute in attrStatement.Attributes)
                {
                    var nameString = String.IsNullOrEmpty(attribute.Name)
                        ? String.Empty
                        : String.Format(CultureInfo.InvariantCulture, "Name='{0}', ", attribute.Name);
                    var friendlyNameString = String.IsNullOrEmpty(attribute.FriendlyName)
                        ? String.Empty
                        : String.Format(CultureInfo.InvariantCulture, "FriendlyName='{0}', ", attribute.FriendlyName);
                    var attrValues = GetAttributeValues(assertion,
                        !String.IsNullOrEmpty(attribute.Name) ? attribute.Name : attribute.FriendlyName);
                    var valuesString = "";
                    // Values are joined with ", ", and no separator follows the last value. For
                    // example, two values give "Value='a', Value='b'".
                    for (var i = 0; i < attrValues.Length; i++)
                    {
                        valuesString +=
                            String.Format(CultureInfo.InvariantCulture, "Value='{0}'{1}", attrValues[i],
                                (i + 1 < attrValues.Length) ? ", " : "");
                    }

                    logStringBuilder.AppendFormat(CultureInfo.InvariantCulture, @"[{0}{1}{2}] ", nameString,
                        friendlyNameString, valuesString);
                }
            });
            _auditLog.InfoFormat(new AuditLogData(connectionData), "Existing SAML attributes: {0}", logStringBuilder.ToString());
        }

        /// <summary>
        /// This accepts at most one assertion. An unencrypted assertion is rejected on an unsecured
        /// connection. A relay state that is a GUID with a stored target URI marks a
        /// service-provider-initiated login; any other relay state is treated as IdP-initiated,
        /// which requires signing certificates in the metadata.
        /// </summary>
        private SAMLAssertion GetAssertion(IConnectionData connectionData, SAMLResponse samlResponse)
        {
            var relayState = _samlSupport.GetRelayState(connectionData.Request);
            var isRelayStateAGuid = Guid.TryParse(relayState, out _);

            var totalNumberOfAssertions = _samlSupport.GetTotalNumberOfAssertions(samlResponse);

            if (totalNumberOfAssertions > 1)
            {
                throw new SamlMultipleAssertionException(Format.AsInvariant($"SAML response contains {totalNumberOfAssertions}assertions. Only one is supported"));
            }

            // For example, a plain HTTP request whose only assertion is unencrypted is rejected
            // here, before any signature check.
            if (!connectionData.SecureRequest && _samlSupport.GetNumberOfEncryptedAssertions(samlResponse) == 0)
            {
                throw new SamlNotEncryptedException("SAML assertion must be encrypted on an unsecured connection");
            }

            if (_samlSupport.GetNumberOfEncryptedAssertions(samlResponse) > 0)
            {
                // For an encrypted assertion in an IdP-initiated flow, the metadata must contain
                // signing certificates. The assertion is then decrypted and verified in
                // GetEncryptedAssertion.
                if ((!isRelayStateAGuid || _clientTargetUriMap.GetTargetUri(relayState) == null) && !IdpEntityDescriptor.SigningCertificates.Any())
                {
                    throw new SamlNotSignedException("Identity provider initiated flow requires signing certificates in the IdP metadata");
                }
                return GetEncryptedAssertion(samlResponse);
            }

            // When the metadata lists signing certificates, an unencrypted response must contain
            // at least one signed assertion, whatever the flow.
            if (IdpEntityDescriptor.SigningCertificates.Any() && _samlSupport.GetNumberOfSignedAssertions(samlResponse) == 0)
            {
                throw new SamlNotSignedException("SAML assertion was not signed");
            }

            // An IdP-initiated unencrypted response needs both metadata certificates and a signed
            // assertion. The message says which of the two is missing.
            if (!isRelayStateAGuid || _clientTargetUriMap.GetTargetUri(relayState) == null)
            {
                if (!IdpEntityDescriptor.SigningCertificates.Any() || _samlSupport.GetNumberOfSignedAssertions(samlResponse) == 0)
                {
                    throw new SamlNotSignedException(
                        !IdpEntityDescriptor.SigningCertificates.Any()
                            ? "Identity provider initiated flow requires signing certificates in the IdP metadata"
                            : "All assertion coming from the Identity provider initiated flow should be signed");
                }
            }

            // Trace for an unsigned case: a login started by this proxy, over a secure connection,
            // with no metadata certificates and an unsigned, unencrypted assertion passes every
            // check above and falls through to the plain GetAssertion.
            if (_samlSupport.GetNumberOfSignedAssertions(samlResponse) > 0)
            {
                return GetSignedAssertion(samlResponse);
            }

            return _samlSupport.GetAssertion(samlResponse);
        }

        /// <summary>
        /// The assertion is decrypted with the proxy's SSL browser certificate key, and failure to
        /// decrypt throws. When the metadata has certificates, each is tried in order and the first
        /// that verifies is used; a SamlNotSignedException from one certificate moves on to the
        /// next, while any other exception stops the loop.
        /// </summary>
        private SAMLAssertion GetEncryptedAssertion(SAMLResponse samlResponse)
        {
            var decryptedAssertion = _samlSupport.GetDecryptedAssertionAsXml(samlResponse, _proxyConfiguration.ProxySettings.SslBrowserCert.PrivateKey);
            if (decryptedAssertion == null)
            {
                throw new SamlNotEncryptedException("SAML assertion could not be decrypted");
            }

            if (IdpEntityDescriptor.SigningCertificates.Any())
            {
                foreach (var signingCertificate in IdpEntityDescriptor.SigningCertificates)
                {
                    try
                    {
                        return _samlSupport.GetAssertion(decryptedAssertion, _proxyConfiguration.ProxySettings.SslBrowserCert.PrivateKey, signingCertificate);
                    }
                    catch (SamlNotSignedException)
                    {
                    }
                }

                throw new SamlNotSignedException("SAML encrypted assertion was not signed properly with any of the certificates provided in the IdP metadata");
            }

            // Without metadata certificates, a signed decrypted assertion is passed on with a null
            // certificate, and an unsigned one is returned as parsed.
            if (_samlSupport.GetAssertion(decryptedAssertion).Signature != null)
            {
                return _samlSupport.GetAssertion(decryptedAssertion, _proxyConfiguration.ProxySettings.SslBrowserCert.PrivateKey, null);
            }

            return _samlSupport.GetAssertion(decryptedAssertion);
        }

        /// <summary>
        /// This mirrors GetEncryptedAssertion for unencrypted responses: the metadata certificates
        /// are tried in order, a SamlNotSignedException moves on to the next, and the call throws
        /// if none succeeds.
        /// </summary>
        private SAMLAssertion GetSignedAssertion(SAMLResponse samlResponse)
        {
            if (IdpEntityDescriptor.SigningCertificates.Any())
            {
                foreach (var signingCertificate in IdpEntityDescriptor.SigningCertificates)
                {
                    try
                    {
                        return _samlSupport.GetAssertion(samlResponse, signingCertificate);
                    }
                    catch (SamlNotSignedException)
                    {
                    }
                }

                throw new SamlNotSignedException("SAML assertion was not signed properly with any of the certificates provided in the IdP metadata");
            }

            if (_samlSupport.GetNumberOfSignedAssertions(samlResponse) > 0)
            {
                return _samlSupport.GetAssertion(samlResponse, null);
            }

            return _samlSupport.GetAssertion(samlResponse);
        }

        /// <summary>
        /// This returns null when the proxy's authentication method is not SAML or the IdP metadata
        /// setting is empty. Parsing exceptions are logged and also produce null. The SamlSlo flag
        /// is passed to the factory along with the metadata.
        /// </summary>
        private IEntityDescriptor GetSamlEntityDescriptor()
        {
            if (_virtualProxy.Settings.AuthenticationMethod != AuthenticationMethodEnum.SAML ||
                string.IsNullOrEmpty(_virtualProxy.Settings.SamlMetadataIdP))
            {
                return null;
            }

            try
            {
                return _entityDescriptorFactory.Create(_virtualProxy.Settings.SamlMetadataIdP, _virtualProxy.Settings.SamlSlo);
            }
            catch (Exception ex)
            {
                _systemLog.Error("Failed to parse SAML IdP metadata", ex);
            }

            return null;
        }

        /// <summary>
        /// This maps the setting to the XML-DSig RSA algorithm URIs. Any other enum value gives
        /// null.
        /// </summary>
        private static string GetSigningAlgorithm(SamlAttributeSigningAlgorithmEnum samlSigningAlgorithmEnum)
        {
            return samlSigningAlgorithmEnum switch
            {
                SamlAttributeSigningAlgorithmEnum.SHA1 => "http://www.w3.org/2000/09/xmldsig#rsa-sha1",
                SamlAttributeSigningAlgorithmEnum.SHA256 => "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256",
                _ => null
            };
        }
    }
}
