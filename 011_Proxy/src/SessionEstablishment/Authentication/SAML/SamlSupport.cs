/*
 * Wraps the ComponentSpace SAML2 library for SAML login and logout. It builds signed HTTP-Redirect
 * URLs for authentication and logout requests and reads SAML and logout responses from redirect
 * URLs or POST form fields. It also counts and extracts assertions and reads attribute values.
 * Redirect responses are checked against each supplied signing certificate in turn, and the first
 * certificate that verifies is accepted. Parse failures become SamlParseException and signature
 * failures become SamlNotSignedException. The only state is the clock skew, which is read from
 * configuration on first use and then cached.
 */
namespace Proxy.SessionEstablishment.Authentication.SAML
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml;
    using ComponentSpace.SAML2;
    using ComponentSpace.SAML2.Assertions;
    using ComponentSpace.SAML2.Bindings;
    using ComponentSpace.SAML2.Exceptions;
    using ComponentSpace.SAML2.Protocols;
    using Core.Connection;

    public class SamlSupport : ISamlSupport
    {
        private const string RELAY_STATE = "RelayState";
        private const string SAML_RESPONSE = "SAMLResponse";
        /// <summary>
        /// Stays null until MaxClockSkew is first read, then holds the configured value for the
        /// lifetime of this instance.
        /// </summary>
        private TimeSpan? _maxClockSkew;

        public string GetRelayState(Request request)
        {
            // GET requests carry RelayState in the query string, as in the HTTP-Redirect binding.
            // Any other verb is read from the form body, as in the HTTP-POST binding.
            var relayState = request.Headers.Verb == "GET"
                ? request.QueryString.Get(RELAY_STATE)
                : request.Form[RELAY_STATE];
            return relayState;
        }

        public Uri GetRequestRedirectUri(string idpUri, AuthnRequest authnRequest, string relayState,
            AsymmetricAlgorithm privateKeySigning, string signingAlgorithm = null)
        {
            // The library serializes the request XML and encodes it into the IdP URL together with
            // the relay state, signing it with privateKeySigning. A null signingAlgorithm leaves
            // the choice of algorithm to the library.
            var uri = HTTPRedirectBinding.CreateRequestRedirectURL(idpUri, authnRequest.ToXml(), relayState,
                privateKeySigning, signingAlgorithm);

            return new Uri(uri);
        }

        public Uri GetRequestRedirectUriLogout(string idpUri, LogoutRequest logoutRequest, string relayState,
            AsymmetricAlgorithm privateKeySigning, string signingAlgorithm = null)
        {
            var uri = HTTPRedirectBinding.CreateRequestRedirectURL(idpUri, logoutRequest.ToXml(), relayState,
                privateKeySigning, signingAlgorithm);

            return new Uri(uri);
        }

        /// <summary>
        /// With an empty list, the response is decoded with no signature check. Otherwise each
        /// certificate's public key is tried in order, and the first that verifies returns the
        /// response. Exception types other than the two caught here propagate at once.
        /// </summary>
        public SAMLResponse GetResponseFromRedirectUri(Uri uri, IList<X509Certificate2> signingCertificates)
        {
            Exception lastThrownException = null;

            if (signingCertificates.Count == 0)
            {
                return new SAMLResponse(GetResponse(uri, null));
            }

            foreach (var signingCertificate in signingCertificates)
            {
                try
                {
                    lastThrownException = null;

                    return new SAMLResponse(GetResponse(uri, signingCertificate.PublicKey.Key));
                }
                catch (SamlNotSignedException notSignedException)
                {
                    lastThrownException = notSignedException;
                }
                catch (SAMLSignatureException samlException)
                {
                    lastThrownException = samlException;
                }
            }

            // With certificates A and B, where both fail verification, the exception raised while
            // trying B is the one thrown.
            throw lastThrownException;
        }

        public SAMLResponse GetResponseFromPost(Request request)
        {
            try
            {
                // The form field holds base64 of UTF-8 XML. A missing field, bad base64, malformed
                // XML, or a failure building the SAMLResponse all surface as SamlParseException,
                // with the cause kept as the inner exception.
                var samlResponse = request.Form[SAML_RESPONSE];
                var xmlDecodedSamlFromIdp = Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse));
                // PreserveWhitespace keeps the text layout that XML signature digests depend on. A
                // null XmlResolver stops the parser from fetching external DTDs or entities.
                var xmlDocument = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };
                xmlDocument.LoadXml(xmlDecodedSamlFromIdp);
                var documentElement = xmlDocument.DocumentElement;

                return new SAMLResponse(documentElement);
            }
            catch (Exception ex)
            {
                throw new SamlParseException("Failed parsing SAML HTTP POST response", ex);
            }
        }

        /// <summary>
        /// Unlike GetResponseFromRedirectUri, this method treats a null list like an empty one. A
        /// certificate whose check only reports validSignature false is skipped without recording
        /// an exception.
        /// </summary>
        public LogoutResponse GetLogoutResponseFromRedirectUri(Uri uri, IList<X509Certificate2> signingCertificates)
        {
            var uriString = uri.ToString();
            XmlElement logoutResponseElement = null;
            string relayState;
            bool validSignature;

            if (signingCertificates == null || signingCertificates.Count == 0)
            {
                HTTPRedirectBinding.GetResponseFromRedirectURL(uriString, out logoutResponseElement, out relayState,
                    out validSignature, null);
            }
            else
            {
                // The loop stops at the first valid signature, so logoutResponseElement holds the
                // element from that attempt. If no certificate verifies, the inner exception is
                // the last signature exception, or null if every attempt merely returned false.
                SAMLSignatureException lastThrownException = null;
                var verified = false;

                foreach (var signingCertificate in signingCertificates)
                {
                    try
                    {
                        HTTPRedirectBinding.GetResponseFromRedirectURL(uriString, out logoutResponseElement,
                            out relayState, out validSignature, signingCertificate.PublicKey.Key);
                        if (validSignature)
                        {
                            verified = true;
                            break;
                        }
                    }
                    catch (SAMLSignatureException samlException)
                    {
                        lastThrownException = samlException;
                    }
                }

                if (!verified)
                {
                    throw new SamlNotSignedException("Logout response not signed properly", lastThrownException);
                }
            }

            try
            {
                // Only construction of the LogoutResponse is wrapped here, so other errors from
                // the binding call above propagate unchanged.
                return new LogoutResponse(logoutResponseElement);
            }
            catch (Exception ex)
            {
                throw new SamlParseException("Failed parsing Logout HTTP Redirect response", ex);
            }
        }

        /// <summary>
        /// Decodes the POSTed SAMLResponse field exactly as GetResponseFromPost does, but builds a
        /// LogoutResponse.
        /// </summary>
        public LogoutResponse GetLogoutResponseFromPost(Request request)
        {
            try
            {
                var samlResponse = request.Form[SAML_RESPONSE];
                var xmlDecodedSamlFromIdp = Encoding.UTF8.GetString(Convert.FromBase64String(samlResponse));
                var xmlDocument = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };
                xmlDocument.LoadXml(xmlDecodedSamlFromIdp);
                var documentElement = xmlDocument.DocumentElement;

                return new LogoutResponse(documentElement);
            }
            catch (Exception ex)
            {
                throw new SamlParseException("Failed parsing Logout HTTP POST response", ex);
            }
        }

        public int GetTotalNumberOfAssertions(SAMLResponse samlResponse)
        {
            // Adds the three library counts. For example, one encrypted and one signed assertion
            // give 2.
            return GetNumberOfEncryptedAssertions(samlResponse) + GetNumberOfSignedAssertions(samlResponse) +
                   GetNumberOfUnencryptedUnsignedAssertions(samlResponse);
        }

        public int GetNumberOfEncryptedAssertions(SAMLResponse samlResponse)
        {
            return samlResponse.GetEncryptedAssertions().Count;
        }

        public int GetNumberOfSignedAssertions(SAMLResponse samlResponse)
        {
            return samlResponse.GetSignedAssertions().Count;
        }

        public int GetNumberOfUnencryptedUnsignedAssertions(SAMLResponse samlResponse)
        {
            return samlResponse.GetUnsignedAssertions().Count;
        }

        public string GetAttributeValue(SAMLAssertion assertion, string attributeName)
        {
            // Looks up the attribute by friendly name first. The lookup by attribute Name runs
            // only when the friendly-name lookup returns null.
            var attributeValue = assertion.GetAttributeValueByFriendlyName(attributeName);

            return attributeValue ?? assertion.GetAttributeValue(attributeName);
        }

        public string[] GetAttributeValues(SAMLAssertion assertion, string attributeName)
        {
            var result = new List<string>();
            // Looks up attributes by Name only when no attribute matches the friendly name. Values
            // from every matching attribute are then flattened in order.
            var attributes = assertion.GetAttributesByFriendlyName(attributeName);
            if (!attributes.Any())
            {
                attributes = assertion.GetAttributes(attributeName);
            }

            foreach (var samlAttribute in attributes)
            {
                // Casts each value's Data to string, so data of another type throws
                // InvalidCastException.
                result.AddRange(samlAttribute.Values.Select(attributeValue => (string)attributeValue.Data));
            }

            return result.ToArray();
        }

        public SAMLAssertion GetAssertion(SAMLResponse samlResponse)
        {
            // Returns the response's unsigned assertion with no signature check.
            var assertion = samlResponse.GetUnsignedAssertion();
            return assertion;
        }

        /// <summary>
        /// Returns null both when the response has no encrypted assertion and when decryption with
        /// privateKey throws SAMLEncryptionException, so callers cannot tell these two cases apart.
        /// </summary>
        public XmlElement GetDecryptedAssertionAsXml(SAMLResponse samlResponse, AsymmetricAlgorithm privateKey)
        {
            var encryptedAssertion = samlResponse.GetEncryptedAssertion();
            if (encryptedAssertion != null)
            {
                try
                {
                    return encryptedAssertion.DecryptToXml(privateKey);
                }
                catch (SAMLEncryptionException)
                {
                }
            }

            return null;
        }

        public SAMLAssertion GetAssertion(XmlElement assertionXml, AsymmetricAlgorithm privateKey, X509Certificate2 signingCertificate)
        {
            try
            {
                // Returns a parsed assertion only when verification against signingCertificate
                // succeeds. A false result and a SAMLSignatureException both end as
                // SamlNotSignedException, and only the latter keeps a cause.
                var signed = SAMLAssertionSignature.Verify(assertionXml, signingCertificate);
                if (signed)
                {
                    return GetAssertion(assertionXml);
                }
            }
            catch (SAMLSignatureException ex)
            {
                throw new SamlNotSignedException("SAML Assertion not signed properly", ex);
            }

            throw new SamlNotSignedException("SAML Assertion not signed properly");
        }

        public SAMLAssertion GetAssertion(SAMLResponse samlResponse, X509Certificate2 signingCertificate)
        {
            try
            {
                // The library checks the signed assertion against signingCertificate, and its
                // signature errors are converted to SamlNotSignedException.
                return samlResponse.GetSignedAssertion(signingCertificate);
            }
            catch (SAMLSignatureException ex)
            {
                throw new SamlNotSignedException("SAML Assertion not signed properly", ex);
            }
        }

        public SAMLAssertion GetAssertion(XmlElement assertionXml)
        {
            return new SAMLAssertion(assertionXml);
        }

        /// <summary>
        /// Reads the appSettings key MaxSAMLClockSkew as whole seconds using the invariant culture,
        /// so "120" gives two minutes and a missing key gives zero. A non-integer value throws
        /// FormatException on every read, because the cache is never set.
        /// </summary>
        public TimeSpan MaxClockSkew
        {
            get
            {
                if (_maxClockSkew == null)
                {
                    var maxClockSkew = ConfigurationManager.AppSettings["MaxSAMLClockSkew"];
                    _maxClockSkew = maxClockSkew != null ? TimeSpan.FromSeconds(int.Parse(maxClockSkew, CultureInfo.InvariantCulture)) : TimeSpan.Zero;
                }
                return _maxClockSkew.Value;
            }
        }

        /// <summary>
        /// Used by GetResponseFromRedirectUri. A null publicKey skips the signature check.
        /// Otherwise a failed check throws SamlNotSignedException, which the caller's loop catches
        /// so it can try the next certificate.
        /// </summary>
        private static XmlElement GetResponse(Uri uri, AsymmetricAlgorithm publicKey)
        {
            XmlElement samlResponse;
            string relayState;
            bool signedOk;
            HTTPRedirectBinding.GetResponseFromRedirectURL(uri.AbsoluteUri, out samlResponse, out relayState, out signedOk, publicKey);
            if (publicKey != null && !signedOk)
            {
                throw new SamlNotSignedException("SAML Response not signed properly");
            }

            return samlResponse;
        }
    }
}
