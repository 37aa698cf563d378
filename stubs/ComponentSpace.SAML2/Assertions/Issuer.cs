// Stand-in for the ComponentSpace SAML2 library: the <saml:Issuer> of a message, the entity ID of its sender.
namespace ComponentSpace.SAML2.Assertions
{
    using System.Xml;

    public class Issuer
    {
        public string NameIdentifier { get; set; }

        internal XmlElement ToXml(XmlDocument document)
        {
            var element = SAMLXml.CreateAssertionElement(document, "Issuer");
            element.InnerText = NameIdentifier ?? string.Empty;
            return element;
        }
    }
}
