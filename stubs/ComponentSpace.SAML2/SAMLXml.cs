// Stand-in for the ComponentSpace SAML2 library: XML names of SAML 2.0 and small helpers the message classes share.
namespace ComponentSpace.SAML2
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;

    internal static class SAMLXml
    {
        public const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";
        public const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";
        public const string DsigNamespace = "http://www.w3.org/2000/09/xmldsig#";
        public const string XencNamespace = "http://www.w3.org/2001/04/xmlenc#";
        public const string AssertionPrefix = "saml";
        public const string ProtocolPrefix = "samlp";
        public const string Version = "2.0";

        /// <summary>A new message ID: an xs:ID, so it starts with a letter or underscore.</summary>
        public static string NewID()
        {
            return "_" + Guid.NewGuid().ToString("N");
        }

        public static string FormatInstant(DateTime instant)
        {
            return instant.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        public static DateTime? ParseInstant(XmlElement element, string attributeName)
        {
            var value = GetAttribute(element, attributeName);
            return value == null ? (DateTime?)null : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc);
        }

        /// <summary>The attribute's value, or null when the element has no such attribute.</summary>
        public static string GetAttribute(XmlElement element, string attributeName)
        {
            return element.HasAttribute(attributeName) ? element.GetAttribute(attributeName) : null;
        }

        public static void SetAttribute(XmlElement element, string attributeName, string value)
        {
            if (value != null)
            {
                element.SetAttribute(attributeName, value);
            }
        }

        public static XmlElement FirstChild(XmlElement parent, string namespaceUri, string localName)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.LocalName == localName && element.NamespaceURI == namespaceUri)
                {
                    return element;
                }
            }

            return null;
        }

        public static List<XmlElement> Children(XmlElement parent, string namespaceUri, string localName)
        {
            var result = new List<XmlElement>();
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.LocalName == localName && element.NamespaceURI == namespaceUri)
                {
                    result.Add(element);
                }
            }

            return result;
        }

        /// <summary>Throws unless the element is the named SAML element.</summary>
        public static void Expect(XmlElement element, string namespaceUri, string localName)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            if (element.LocalName != localName || element.NamespaceURI != namespaceUri)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                    "Expected the element {{{0}}}{1} but found {{{2}}}{3}", namespaceUri, localName, element.NamespaceURI, element.LocalName));
            }
        }

        /// <summary>A new document for building a message, keeping whitespace as written (signatures rely on it).</summary>
        public static XmlDocument NewDocument()
        {
            return new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        }

        /// <summary>
        /// A copy of the element as the root of a new document, with the namespace declarations it inherits from its
        /// ancestors, so signatures and encrypted data inside it are handled apart from the rest of the message.
        /// </summary>
        public static XmlElement Detach(XmlElement element)
        {
            var document = NewDocument();
            var root = (XmlElement)document.ImportNode(element, true);
            document.AppendChild(root);
            for (var ancestor = element.ParentNode as XmlElement; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
            {
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    if (attribute.NamespaceURI == "http://www.w3.org/2000/xmlns/" && !root.HasAttribute(attribute.Name))
                    {
                        root.Attributes.Append((XmlAttribute)document.ImportNode(attribute, true));
                    }
                }
            }

            return root;
        }

        public static XmlElement CreateProtocolElement(XmlDocument document, string localName)
        {
            return document.CreateElement(ProtocolPrefix, localName, ProtocolNamespace);
        }

        public static XmlElement CreateAssertionElement(XmlDocument document, string localName)
        {
            return document.CreateElement(AssertionPrefix, localName, AssertionNamespace);
        }
    }
}
