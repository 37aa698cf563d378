// Stand-in for the ComponentSpace SAML2 library: a <samlp:SessionIndex> of a logout request, the identity provider's
// session taken from the AuthnStatement of the login.
namespace ComponentSpace.SAML2.Protocols
{
    using System.Xml;

    public class SessionIndex
    {
        private readonly string _value;

        public SessionIndex(string value)
        {
            _value = value;
        }

        /// <summary>The element, or null when the index holds no value (the schema wants content).</summary>
        internal XmlElement ToXml(XmlDocument document)
        {
            if (string.IsNullOrEmpty(_value))
            {
                return null;
            }

            var element = SAMLXml.CreateProtocolElement(document, "SessionIndex");
            element.InnerText = _value;
            return element;
        }

        public override string ToString()
        {
            return _value;
        }
    }
}
