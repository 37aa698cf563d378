// Stand-in for the ComponentSpace SAML2 library: verification of the enveloped XML signature of a <saml:Assertion>
// (SAML core 5.4: one reference, to the assertion's ID).
namespace ComponentSpace.SAML2.Assertions
{
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Xml;
    using ComponentSpace.SAML2.Exceptions;

    public static class SAMLAssertionSignature
    {
        /// <summary>
        /// Whether the assertion carries a signature that verifies with the certificate's public key, or, with no
        /// certificate, with the key in the signature's own KeyInfo. A signature that cannot be checked at all
        /// (not over the assertion, malformed) throws <see cref="SAMLSignatureException"/>.
        /// </summary>
        public static bool Verify(XmlElement assertionElement, X509Certificate2 certificate)
        {
            SAMLXml.Expect(assertionElement, SAMLXml.AssertionNamespace, "Assertion");
            if (SAMLXml.FirstChild(assertionElement, SAMLXml.DsigNamespace, "Signature") == null)
            {
                return false;
            }

            return XmlSignature.Verify(assertionElement, certificate);
        }
    }

    /// <summary>Verifies the enveloped signature of a SAML element that carries an ID attribute.</summary>
    internal static class XmlSignature
    {
        public static bool Verify(XmlElement element, X509Certificate2 certificate)
        {
            var id = element.GetAttribute("ID");
            if (string.IsNullOrEmpty(id))
            {
                throw new SAMLSignatureException("The signed element has no ID attribute");
            }

            // Checked on a copy, so that only this element can be the signed one (no reference elsewhere in the
            // message) and the enveloped-signature transform sees only this element's signature.
            var copy = SAMLXml.Detach(element);
            var signatureElement = SAMLXml.FirstChild(copy, SAMLXml.DsigNamespace, "Signature");
            if (signatureElement == null)
            {
                throw new SAMLSignatureException("The element is not signed");
            }

            try
            {
                var signedXml = new ElementSignedXml(copy, id);
                signedXml.LoadXml(signatureElement);
                if (signedXml.SignedInfo.References.Count != 1 ||
                    ((Reference)signedXml.SignedInfo.References[0]).Uri != "#" + id)
                {
                    throw new SAMLSignatureException("The signature does not reference the signed element's ID " + id);
                }

                return certificate != null ? signedXml.CheckSignature(certificate, true) : signedXml.CheckSignature();
            }
            catch (CryptographicException ex)
            {
                throw new SAMLSignatureException("The XML signature could not be verified: " + ex.Message, ex);
            }
        }

        /// <summary>Resolves a reference only to the element under verification.</summary>
        private sealed class ElementSignedXml : SignedXml
        {
            private readonly XmlElement _element;
            private readonly string _id;

            public ElementSignedXml(XmlElement element, string id) : base(element)
            {
                _element = element;
                _id = id;
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return idValue == _id ? _element : null;
            }
        }
    }
}
