/*
 * One service the manifest lists, named in its XML attribute.
 */
using System.Xml.Serialization;

namespace Garvovex.Installer.Domain.Entity
{
    public class ServiceEntity
    {
        [XmlAttribute]
        public string Name { get; set; }
    }
}
