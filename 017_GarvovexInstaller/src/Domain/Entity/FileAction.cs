using System.Xml.Serialization;

namespace Garvovex.Installer.Domain.Entity
{
    /// <summary>
    /// One file of the update: Source names the embedded payload resource, Target the path relative to
    /// the product's install folder.
    /// </summary>
    public class FileAction
    {
        [XmlAttribute]
        public FileActionType Action { get; set; }

        [XmlAttribute]
        public string Source { get; set; }

        [XmlAttribute]
        public string Target { get; set; }
    }
}
