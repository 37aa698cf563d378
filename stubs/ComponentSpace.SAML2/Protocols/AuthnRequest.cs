// Stand-in for the ComponentSpace SAML2 library: a <samlp:AuthnRequest> built by the service provider (SAML core 3.4.1),
// with a new ID and the time of its creation.
namespace ComponentSpace.SAML2.Protocols
{
    using System;
    using System.Globalization;
    using System.Xml;
    using ComponentSpace.SAML2.Assertions;

    public class AuthnRequest
    {
        private readonly string _id = SAMLXml.NewID();
        private readonly DateTime _issueInstant = DateTime.UtcNow;

        public Issuer Issuer { get; set; }

        public string Destination { get; set; }

        /// <summary>Index of the service provider's AssertionConsumerService endpoint in its metadata; omitted when null.</summary>
        public int? AssertionConsumerServiceIndex { get; set; }

        public int? AttributeConsumingServiceIndex { get; set; }

        public XmlElement ToXml()
        {
            var document = SAMLXml.NewDocument();
            var element = SAMLXml.CreateProtocolElement(document, "AuthnRequest");
            document.AppendChild(element);
            element.SetAttribute("ID", _id);
            element.SetAttribute("Version", SAMLXml.Version);
            element.SetAttribute("IssueInstant", SAMLXml.FormatInstant(_issueInstant));
            SAMLXml.SetAttribute(element, "Destination", Destination);
            SAMLXml.SetAttribute(element, "AssertionConsumerServiceIndex",
                AssertionConsumerServiceIndex?.ToString(CultureInfo.InvariantCulture));
            SAMLXml.SetAttribute(element, "AttributeConsumingServiceIndex",
                AttributeConsumingServiceIndex?.ToString(CultureInfo.InvariantCulture));
            if (Issuer != null)
            {
                element.AppendChild(Issuer.ToXml(document));
            }

            return element;
        }
    }
}
