// Stand-in for the ComponentSpace SAML2 library: the <saml:NameID> of a subject, kept with its qualifiers so a
// later <samlp:LogoutRequest> names the subject exactly as the identity provider did.
namespace ComponentSpace.SAML2.Assertions
{
    using System.Xml;

    public class NameID
    {
        private readonly string _value;
        private readonly string _format;
        private readonly string _nameQualifier;
        private readonly string _spNameQualifier;
        private readonly string _spProvidedId;

        internal NameID(XmlElement element)
        {
            SAMLXml.Expect(element, SAMLXml.AssertionNamespace, "NameID");
            _value = element.InnerText;
            _format = SAMLXml.GetAttribute(element, "Format");
            _nameQualifier = SAMLXml.GetAttribute(element, "NameQualifier");
            _spNameQualifier = SAMLXml.GetAttribute(element, "SPNameQualifier");
            _spProvidedId = SAMLXml.GetAttribute(element, "SPProvidedID");
        }

        internal XmlElement ToXml(XmlDocument document)
        {
            var element = SAMLXml.CreateAssertionElement(document, "NameID");
            SAMLXml.SetAttribute(element, "NameQualifier", _nameQualifier);
            SAMLXml.SetAttribute(element, "SPNameQualifier", _spNameQualifier);
            SAMLXml.SetAttribute(element, "Format", _format);
            SAMLXml.SetAttribute(element, "SPProvidedID", _spProvidedId);
            element.InnerText = _value ?? string.Empty;
            return element;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
