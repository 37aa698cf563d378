// Stand-in for the ComponentSpace SAML2 library: the <samlp:Status> of a response and its nested <samlp:StatusCode>s
// (SAML core 3.2.2.1-3.2.2.2).
namespace ComponentSpace.SAML2.Protocols
{
    using System;
    using System.Xml;

    public class Status
    {
        internal Status(XmlElement element)
        {
            SAMLXml.Expect(element, SAMLXml.ProtocolNamespace, "Status");
            var statusCode = SAMLXml.FirstChild(element, SAMLXml.ProtocolNamespace, "StatusCode");
            if (statusCode == null)
            {
                throw new ArgumentException("The SAML status has no StatusCode");
            }

            // Only the StatusCode is read here; any StatusMessage or StatusDetail the SAML schema
            // allows in a Status is dropped.
            StatusCode = new StatusCode(statusCode);
        }

        public StatusCode StatusCode { get; }

        /// <summary>The Status every response must carry (StatusResponseType).</summary>
        internal static Status Of(XmlElement response)
        {
            var status = SAMLXml.FirstChild(response, SAMLXml.ProtocolNamespace, "Status");
            if (status == null)
            {
                throw new ArgumentException("The SAML " + response.LocalName + " has no Status");
            }

            return new Status(status);
        }
    }

    public class StatusCode
    {
        internal StatusCode(XmlElement element)
        {
            Code = element.GetAttribute("Value");
            var subordinate = SAMLXml.FirstChild(element, SAMLXml.ProtocolNamespace, "StatusCode");
            SubordinateStatusCode = subordinate == null ? null : new StatusCode(subordinate);
        }

        /// <summary>The status URI, e.g. urn:oasis:names:tc:SAML:2.0:status:Success.</summary>
        public string Code { get; }

        public StatusCode SubordinateStatusCode { get; }
    }
}
