// Stand-in for the ComponentSpace SAML2 library: a <saml:Attribute> of an attribute statement and its values.
namespace ComponentSpace.SAML2.Assertions
{
    using System.Collections.Generic;
    using System.Xml;

    public class SAMLAttribute
    {
        internal SAMLAttribute(XmlElement element)
        {
            SAMLXml.Expect(element, SAMLXml.AssertionNamespace, "Attribute");
            Name = SAMLXml.GetAttribute(element, "Name");
            FriendlyName = SAMLXml.GetAttribute(element, "FriendlyName");
            Values = new List<AttributeValue>();
            foreach (var valueElement in SAMLXml.Children(element, SAMLXml.AssertionNamespace, "AttributeValue"))
            {
                Values.Add(new AttributeValue(valueElement));
            }
        }

        public string Name { get; }

        public string FriendlyName { get; }

        public IList<AttributeValue> Values { get; }
    }

    /// <summary>One <saml:AttributeValue>: its text, or null when it is marked xsi:nil.</summary>
    public class AttributeValue
    {
        private const string XsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";

        internal AttributeValue(XmlElement element)
        {
            var nil = element.GetAttribute("nil", XsiNamespace);
            Data = nil == "true" || nil == "1" ? null : element.InnerText;
        }

        public object Data { get; }
    }

    /// <summary>A <saml:AttributeStatement>; encrypted attributes in it are not read.</summary>
    public class AttributeStatement
    {
        internal AttributeStatement(XmlElement element)
        {
            Attributes = new List<SAMLAttribute>();
            foreach (var attributeElement in SAMLXml.Children(element, SAMLXml.AssertionNamespace, "Attribute"))
            {
                Attributes.Add(new SAMLAttribute(attributeElement));
            }
        }

        public IList<SAMLAttribute> Attributes { get; }
    }
}
