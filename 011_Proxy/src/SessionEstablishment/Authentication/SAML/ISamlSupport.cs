/*
 * Declares SAML helpers over ComponentSpace types: building signed redirect Uris for
 * authentication and logout requests, reading responses and logout responses from either a
 * redirect Uri or a POSTed Request, counting a response's assertions by kind, reading attribute
 * values, and getting an assertion from a response or from XML, with optional decryption key and
 * signing-certificate inputs.
 */
using ComponentSpace.SAML2.Assertions;
using ComponentSpace.SAML2.Protocols;
using Proxy.Core.Connection;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Proxy.SessionEstablishment.Authentication.SAML
{
    public interface ISamlSupport
    {
        string GetRelayState(Request request);
        /// <summary>
        /// signingAlgorithm defaults to null, so callers may leave it out; the signing key is typed
        /// as the general AsymmetricAlgorithm base class rather than a specific algorithm.
        /// </summary>
        Uri GetRequestRedirectUri(string idpUri, AuthnRequest authnRequest, string relayState, AsymmetricAlgorithm privateKeySigning, string signingAlgorithm = null);
        Uri GetRequestRedirectUriLogout(string idpUri, LogoutRequest logoutRequest, string relayState, AsymmetricAlgorithm privateKeySigning, string signingAlgorithm = null);
        /// <summary>
        /// The redirect-Uri readers take a list of signing certificates to check against, while the
        /// POST readers take only the Request.
        /// </summary>
        SAMLResponse GetResponseFromRedirectUri(Uri uri, IList<X509Certificate2> signingCertificates);
        SAMLResponse GetResponseFromPost(Request request);
        LogoutResponse GetLogoutResponseFromRedirectUri(Uri uri, IList<X509Certificate2> signingCertificates);
        LogoutResponse GetLogoutResponseFromPost(Request request);
        /// <summary>
        /// Each of the four counting calls takes a whole SAMLResponse and returns an int count.
        /// </summary>
        int GetTotalNumberOfAssertions(SAMLResponse samlResponse);
        int GetNumberOfEncryptedAssertions(SAMLResponse samlResponse);
        int GetNumberOfSignedAssertions(SAMLResponse samlResponse);
        int GetNumberOfUnencryptedUnsignedAssertions(SAMLResponse samlResponse);
        /// <summary>
        /// The single-value and array-value variants both read the named attribute from one
        /// assertion.
        /// </summary>
        string GetAttributeValue(SAMLAssertion assertion, string attributeName);
        string[] GetAttributeValues(SAMLAssertion assertion, string attributeName);
        /// <summary>
        /// GetAssertion has four overloads: from a response alone, from assertion XML with a
        /// private key and signing certificate, from a response with a signing certificate, or from
        /// XML alone.
        /// </summary>
        SAMLAssertion GetAssertion(SAMLResponse samlResponse);

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "3rd party library from ComponentSpace returns XmlElement")]
        XmlElement GetDecryptedAssertionAsXml(SAMLResponse samlResponse, AsymmetricAlgorithm privateKey);

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "3rd party library from ComponentSpace returns XmlElement")]
        SAMLAssertion GetAssertion(XmlElement assertionXml, AsymmetricAlgorithm privateKey, X509Certificate2 signingCertificate);
        SAMLAssertion GetAssertion(SAMLResponse samlResponse, X509Certificate2 signingCertificate);

        [SuppressMessage("Microsoft.Design", "CA1059:MembersShouldNotExposeCertainConcreteTypes", MessageId = "System.Xml.XmlNode", Justification = "3rd party library from ComponentSpace returns XmlElement")]
        SAMLAssertion GetAssertion(XmlElement assertionXml);

        /// <summary>
        /// Read-only here; IJwtUtils declares a MaxClockSkew property with the same name and type.
        /// </summary>
        TimeSpan MaxClockSkew { get; }
    }
}
