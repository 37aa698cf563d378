// Stand-in for the ComponentSpace SAML2 library: a <samlp:LogoutRequest> built by the service provider (SAML core
// 3.7.1), naming the subject and the identity provider's sessions to end; its ID comes back as InResponseTo.
namespace ComponentSpace.SAML2.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using ComponentSpace.SAML2.Assertions;

    public class LogoutRequest
    {
        private readonly DateTime _issueInstant = DateTime.UtcNow;

        public string ID { get; } = SAMLXml.NewID();

        public Issuer Issuer { get; set; }

        public string Destination { get; set; }

        public NameID NameID { get; set; }

        public IList<SessionIndex> SessionIndexes { get; set; } = new List<SessionIndex>();

        public XmlElement ToXml()
        {
            var document = SAMLXml.NewDocument();
            var element = SAMLXml.CreateProtocolElement(document, "LogoutRequest");
            document.AppendChild(element);
            element.SetAttribute("ID", ID);
            element.SetAttribute("Version", SAMLXml.Version);
            element.SetAttribute("IssueInstant", SAMLXml.FormatInstant(_issueInstant));
            SAMLXml.SetAttribute(element, "Destination", Destination);
            if (Issuer != null)
            {
                element.AppendChild(Issuer.ToXml(document));
            }

            if (NameID != null)
            {
                element.AppendChild(NameID.ToXml(document));
            }

            if (SessionIndexes != null)
            {
                foreach (var sessionIndex in SessionIndexes)
                {
                    var sessionIndexElement = sessionIndex?.ToXml(document);
                    if (sessionIndexElement != null)
                    {
                        element.AppendChild(sessionIndexElement);
                    }
                }
            }

            return element;
        }
    }
}
