// Stand-in for the ComponentSpace SAML2 library: a <samlp:LogoutResponse> read from XML (SAML core 3.7.2).
namespace ComponentSpace.SAML2.Protocols
{
    using System.Xml;

    public class LogoutResponse
    {
        public LogoutResponse(XmlElement element)
        {
            SAMLXml.Expect(element, SAMLXml.ProtocolNamespace, "LogoutResponse");
            InResponseTo = SAMLXml.GetAttribute(element, "InResponseTo");
            Status = Status.Of(element);
        }

        /// <summary>The ID of the LogoutRequest this answers, or null.</summary>
        public string InResponseTo { get; }

        public Status Status { get; }
    }
}
