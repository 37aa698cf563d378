/*
 * Builds LDAP connections from a dictionary of connector settings. The constructor reads and
 * validates the settings once and keeps the results in readonly fields: timeout, attribute list,
 * flag lists, auth type, directory identifier, credential and SASL method. An unknown flag or SASL
 * method throws UdcException. CreateAdvancedLadpConnection then uses these fields to build a fresh
 * LdapConnection on each call, applies session options from the flags, and wraps it in a
 * Connection together with the settings, logger, flags and attribute list.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garvovex.Sense.UserDirectoryConnector;
using Garvovex.Sense.UserDirectoryConnector.Exceptions;
using Repository.Localization;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class AdvancedLdapSearcher
    {
        private readonly AuthType _authType;
        /// <summary>
        /// Maps lower-case authType values to AuthType; GetAuthType lowercases the setting before
        /// lookup, so "Kerberos" and "kerberos" both match.
        /// </summary>
        private readonly Dictionary<string, AuthType> _authTypeColl = new Dictionary<string, AuthType>
        {
            {"anonymous", AuthType.Anonymous},
            {"basic", AuthType.Basic},
            {"dpa", AuthType.Dpa},
            {"external", AuthType.External},
            {"kerberos", AuthType.Kerberos},
            {"msn", AuthType.Msn},
            {"negotiate", AuthType.Negotiate},
            {"ntlm", AuthType.Ntlm},
            {"sicily", AuthType.Sicily}
        };

        /// <summary>
        /// Lowercased, trimmed entries of the comma-separated "flags" setting; an unset setting
        /// yields one empty entry, which validation and the Contains checks ignore.
        /// </summary>
        private readonly string[] _flags;
        /// <summary>
        /// Same parsing for "lcFlags"; entries are matched against LocatorFlags names in
        /// SessionOptionsUpdate, and names that match nothing are ignored there.
        /// </summary>
        private readonly string[] _lcFlags;
        private readonly LdapDirectoryIdentifier _ldapDirIdentifier;

        private readonly Logger _logger;
        private readonly NetworkCredential _networkCredential;
        /// <summary>
        /// Attribute names handed to every Connection: the six mapped attributes plus any custom
        /// ones, with empty names removed.
        /// </summary>
        private readonly string[] _props;
        private readonly Dictionary<string, UdcSetting> _settings;
        private readonly TimeSpan _timeOut;

        public AdvancedLdapSearcher(Dictionary<string, UdcSetting> settings, Logger logger)
        {
            _settings = settings;
            _logger = logger;
            // Whole seconds; a null setting gives 20 seconds, while a non-numeric value makes
            // int.Parse throw during construction.
            _timeOut = new TimeSpan(0, 0, int.Parse(_settings["timeout"].Value ?? "20"));
            var props = new List<string>
            {
                _settings["node"].Value,
                _settings["account"].Value,
                _settings["email"].Value,
                _settings["displayName"].Value,
                _settings["memberOf"].Value,
                _settings["member"].Value
            };
            if (!string.IsNullOrEmpty(_settings["customAttributes"].Value))
            {
                // RemoveEmptyEntries drops ",," gaps, but entries are not trimmed, so "title,
                // dept" adds "title" and " dept".
                var customAttrs = _settings["customAttributes"].Value.Split(new[] {','},
                    StringSplitOptions.RemoveEmptyEntries);
                props.AddRange(customAttrs);
            }
            // Mapped attributes left unset are dropped here so they are never requested.
            _props = props.Where(nodeProp => !string.IsNullOrEmpty(nodeProp)).ToArray();
            _lcFlags = (_settings["lcFlags"].Value ?? "").ToLower(System.Globalization.CultureInfo.InvariantCulture).Split(',').Select(flag => flag.Trim()).ToArray();
            _flags = (_settings["flags"].Value ?? "").ToLower(System.Globalization.CultureInfo.InvariantCulture).Split(',').Select(flag => flag.Trim()).ToArray();
            // Only the general flags are validated; locator flags are checked only by name
            // matching later.
            ThrowIfInvalidFlag(_flags);

            // Must come before GetCredential, which picks the credential shape from the resolved
            // auth type.
            _authType = GetAuthType(_settings["authType"].Value, _settings["username"].Value);
            // The no_fqdn flag turns off fully qualified DNS host name handling, and
            // connectionless selects UDP instead of TCP.
            _ldapDirIdentifier = new LdapDirectoryIdentifier(_settings["host"].Value,
                !_flags.Contains("no_fqdn"), _flags.Contains("connectionless"));
            _networkCredential = GetCredential(_authType);

            ThrowIfInvalidSaslMethod(_settings["sasl"].Value);
        }

        /// <summary>
        /// Each call creates a new LdapConnection from the fields prepared in the constructor; a
        /// null protocol setting means LDAP version 3.
        /// </summary>
        public virtual Connection CreateAdvancedLadpConnection()
        {
            var ldapConnection = new LdapConnection(_ldapDirIdentifier, _networkCredential)
            {
                AuthType = _authType,
                Timeout = _timeOut
            };

            SessionOptionsUpdate(ldapConnection, _flags, _lcFlags, int.Parse(_settings["protocol"].Value ?? "3"));

            return new Connection(ldapConnection, _settings, _logger, _flags, _props);
        }

        private void ThrowIfInvalidFlag(string[] flags)
        {
            if (flags.Length == 0) return;
            
            var validFlag = new[]
            {
                "no_fqdn", "connectionless", "allprops",
                "securesocketlayer", "ssl", "tcpkeepalive", "autoreconnect", "rootdsecache", "sealing", "signing",
                "certdebug","nocertverify","noclientcert"
            };
            // Each non-empty flag is compared lowercased and trimmed; the first unknown one is
            // logged with its raw value and stops construction.
            foreach (var flagValue in flags)
                if (!string.IsNullOrEmpty(flagValue) && !validFlag.Contains(flagValue.ToLowerInvariant().Trim()))
                {
                    Log(LogType.Error,
                        "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Invalid flag value::" + flagValue);
                    throw new UdcException(new UdcLocalizedResource(
                        () => QRS.repository_userdirectoryconnectors_advancedldap_flag_attribute_is_invalid,
                        _settings["name"].Value));
                }
        }

        private void ThrowIfInvalidSaslMethod(string saslMethod)
        {
            var validMethod = new[] {"gssapi", "external", "gss-spnego", "digest-md5"};
            // A null, empty or whitespace-only SASL setting is accepted as "no SASL method", and
            // SessionOptionsUpdate then leaves SaslMethod unset.
            if (string.IsNullOrEmpty(saslMethod) || saslMethod.Trim() == "") return;
            if (!validMethod.Contains(saslMethod.ToLowerInvariant().Trim()))
            {
                Log(LogType.Error, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Invalid sasl method::" + saslMethod);
                throw new UdcException(new UdcLocalizedResource(() => QRS.repository_userdirectoryconnectors_advancedldap_sasl_attribute_is_invalid, _settings["name"].Value));
            }
        }

        private NetworkCredential GetCredential(AuthType authType)
        {
            if (authType == AuthType.Anonymous)
            {
                Log(LogType.Info, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Credential::Anonymous");
                return new NetworkCredential();
            }
            if (_settings["username"].Value.Contains(@"\"))
            {
                var domainUsername = _settings["username"].Value.Split('\\');
                Log(LogType.Info, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Credential::with domain");
                return new NetworkCredential(domainUsername[1], _settings["password"].Value, domainUsername[0]);
            }
            Log(LogType.Info, "AdvancedLDAP:[UDC:" + _settings["name"].Value + "] Credential::without domain");
            return new NetworkCredential(_settings["username"].Value, _settings["password"].Value);
        }

        private void SessionOptionsUpdate(LdapConnection ldapConnection, string[] flags, string[] locatorFlags, int protocolVersion)
        {
            // Outside Windows (libldap) these options do not exist and setting them throws, so there
            // they are only set when a flag asks for them.
            var windows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            // On Windows each of these options is always assigned, either true or false; elsewhere
            // it is assigned only when its flag is present, and then it is true.
            if (windows || flags.Contains("tcpkeepalive")) ldapConnection.SessionOptions.TcpKeepAlive = flags.Contains("tcpkeepalive");
            if (windows || flags.Contains("autoreconnect")) ldapConnection.SessionOptions.AutoReconnect = flags.Contains("autoreconnect");
            if (windows || flags.Contains("rootdsecache")) ldapConnection.SessionOptions.RootDseCache = flags.Contains("rootdsecache");
            if (windows || flags.Contains("sealing")) ldapConnection.SessionOptions.Sealing = flags.Contains("sealing");
            // SecureSocketLayer is assigned on every platform; either "securesocketlayer" or "ssl"
            // turns it on.
            ldapConnection.SessionOptions.SecureSocketLayer = flags.Contains("securesocketlayer") ||
                                                              flags.Contains("ssl");
            if (windows || flags.Contains("signing")) ldapConnection.SessionOptions.Signing = flags.Contains("signing");
            if (!string.IsNullOrWhiteSpace(_settings["sasl"].Value))
                ldapConnection.SessionOptions.SaslMethod = _settings["sasl"].Value;
            ldapConnection.SessionOptions.ProtocolVersion = protocolVersion;
            // On Windows the locator flag is reset to None before the OR-ing below; elsewhere
            // matching names are OR-ed onto the existing value.
            if (windows) ldapConnection.SessionOptions.LocatorFlag = LocatorFlags.None;
            // Each LocatorFlags name is lowercased and looked up in the locator flag list, so
            // lcFlags "ForceRediscovery, DirectoryServicesRequired" sets both bits.
            foreach (var flagName in Enum.GetNames(typeof(LocatorFlags)))
            {
                if (locatorFlags.Contains(flagName.ToLowerInvariant()) &&
                    Enum.TryParse(flagName, true, out LocatorFlags locVal))
                    ldapConnection.SessionOptions.LocatorFlag |= locVal;
            }

            if (!string.IsNullOrEmpty(_settings["certPath"].Value))
            {
                // The client certificate file is loaded again on every connection created.
                var clientCertificate = new X509Certificate2(_settings["certPath"].Value);
                ldapConnection.ClientCertificates.Add(clientCertificate);
            }
            //Certificate debug is useful for SSL issue diagnostics if cert is configured.
            if (flags.Contains("certdebug"))
            {
                // Replaces the default server certificate check with VerifyServerCertificate,
                // which logs chain details when verification fails.
                ldapConnection.SessionOptions.VerifyServerCertificate = (ldapCon, certificate) =>
                {
                    return VerifyServerCertificate(certificate);
                };
            }
            //NoCertVerify option skips server cert verification.
            if (flags.Contains("nocertverify"))
            {
                // Both flags assign the same callback property, so when certdebug and nocertverify
                // are both present this later assignment is the one that stays.
                ldapConnection.SessionOptions.VerifyServerCertificate = (ldapCon, serverCertificate) =>
                {
                    return true;
                };
            }
            //NoClientCert option query client cert in the callback
            if (flags.Contains("noclientcert"))
            {
                ldapConnection.SessionOptions.QueryClientCertificate = (con, trustedCAs) =>
                {
                    return null; //if returns null, no client cert is provided in TLS.
                };
            }
        }

        /// <summary>
        /// An empty or unknown authType falls back to Basic when a username is set and to Anonymous
        /// otherwise, so authType "ldaps" with username "svc" gives Basic.
        /// </summary>
        private AuthType GetAuthType(string authConfig, string userName)
        {
            var configValue = (authConfig ?? "").ToLowerInvariant();
            if (!string.IsNullOrEmpty(configValue) && _authTypeColl.ContainsKey(configValue))
                return _authTypeColl[configValue];
            //For backward compatibility
            if (userName.Length != 0) return AuthType.Basic;
            return AuthType.Anonymous;
        }

        internal void Log(LogType type, string msg)
        {
            // With a null logger, logging does nothing.
            _logger?.Invoke(type, msg);
        }

        /// <summary>
        /// Returns true only when X509Certificate2.Verify succeeds. On failure it builds a second
        /// chain only to log why: if that chain builds, the failure is logged as Verify-specific;
        /// if not, each chain status is logged. Any exception is logged and counts as failure.
        /// </summary>
        private bool VerifyServerCertificate(X509Certificate certificate)
        {
            try
            {
                var convertedCertificate = new X509Certificate2(certificate);
                var verified = convertedCertificate.Verify();
                if (verified)
                {
                    Log(LogType.Info, "VerifyServerCertificate::Verify returned true");
                    return true;
                }
                // Revocation is not checked here, so a chain that builds despite Verify failing
                // points to a check that Verify makes beyond plain chain building.
                var chain = new X509Chain {ChainPolicy = {RevocationMode = X509RevocationMode.NoCheck}};
                var chainBuilt = chain.Build(convertedCertificate);
                if (chainBuilt)
                {
                    Log(LogType.Error,
                        "VerifyServerCertificate::Certificate chain Build() returned true;But Certificate Verify() returned false");
                    return false;
                }
                foreach (X509ChainStatus chainStatus in chain.ChainStatus)
                    Log(LogType.Info,
                        $"VerifyServerCertificate::Chain error:{chainStatus.Status},{chainStatus.StatusInformation}");
                Log(LogType.Error, "VerifyServerCertificate::Verify() returned false");
                return false;
            }
            catch (CryptographicException exception)
            {
                Log(LogType.Error,
                    $"VerifyServerCertificate::Cryptographic exception occurred:{exception.ToString()}");
                return false;
            }
            catch (Exception exception)
            {
                Log(LogType.Error, $"VerifyServerCertificate::exception occurred:{exception.ToString()}");
                return false;
            }
        }
    }
}
