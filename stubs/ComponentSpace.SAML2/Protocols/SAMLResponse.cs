// Stand-in for the ComponentSpace SAML2 library: a <samlp:Response> read from XML, its status and its assertions
// split into encrypted, signed and plain ones.
namespace ComponentSpace.SAML2.Protocols
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;
    using ComponentSpace.SAML2.Assertions;
    using ComponentSpace.SAML2.Exceptions;

    public class SAMLResponse
    {
        private readonly List<EncryptedAssertion> _encryptedAssertions = new List<EncryptedAssertion>();
        private readonly List<XmlElement> _signedAssertions = new List<XmlElement>();
        private readonly List<SAMLAssertion> _unsignedAssertions = new List<SAMLAssertion>();

        public SAMLResponse(XmlElement element)
        {
            SAMLXml.Expect(element, SAMLXml.ProtocolNamespace, "Response");
            Status = Status.Of(element);

            foreach (var encrypted in SAMLXml.Children(element, SAMLXml.AssertionNamespace, "EncryptedAssertion"))
            {
                _encryptedAssertions.Add(new EncryptedAssertion(encrypted));
            }

            foreach (var assertion in SAMLXml.Children(element, SAMLXml.AssertionNamespace, "Assertion"))
            {
                if (SAMLXml.FirstChild(assertion, SAMLXml.DsigNamespace, "Signature") != null)
                {
                    _signedAssertions.Add(assertion);
                }
                else
                {
                    _unsignedAssertions.Add(new SAMLAssertion(assertion));
                }
            }
        }

        public Status Status { get; }

        public IList<EncryptedAssertion> GetEncryptedAssertions()
        {
            return _encryptedAssertions;
        }

        /// <summary>The assertion elements that carry a signature, not yet verified.</summary>
        public IList<XmlElement> GetSignedAssertions()
        {
            return _signedAssertions;
        }

        public IList<SAMLAssertion> GetUnsignedAssertions()
        {
            return _unsignedAssertions;
        }

        public EncryptedAssertion GetEncryptedAssertion()
        {
            return _encryptedAssertions.FirstOrDefault();
        }

        public SAMLAssertion GetUnsignedAssertion()
        {
            return _unsignedAssertions.FirstOrDefault();
        }

        /// <summary>
        /// The first signed assertion once its signature verifies with the certificate (with no certificate, with
        /// the key in its KeyInfo); null when none is signed. A signature that does not verify throws
        /// <see cref="SAMLSignatureException"/>.
        /// </summary>
        public SAMLAssertion GetSignedAssertion(X509Certificate2 certificate)
        {
            var element = _signedAssertions.FirstOrDefault();
            if (element == null)
            {
                return null;
            }

            if (!SAMLAssertionSignature.Verify(element, certificate))
            {
                throw new SAMLSignatureException("The signature of assertion " + element.GetAttribute("ID") + " is not valid");
            }

            return new SAMLAssertion(element);
        }
    }
}
