/*
 * Turns an XML string into an object of type T with XmlSerializer; malformed XML or a root that
 * does not match T makes Deserialize throw InvalidOperationException.
 */
using System.IO;
using System.Xml.Serialization;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    public class XmlHelper : IXmlHelper
    {
        public T Deserialize<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
                return (T)serializer.Deserialize(reader);
        }
    }
}
