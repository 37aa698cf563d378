using System.Collections.Generic;
using System.Xml.Serialization;

namespace Garvovex.Installer.Domain.Entity
{
    /// <summary>
    /// The update's description, embedded in the package as InstallManifest.xml: the installed product it
    /// applies to (its Windows Installer product code and version), the update itself, the files it
    /// changes and the services that must be stopped while it does.
    /// </summary>
    [XmlRoot("InstallManifest")]
    public class InstallManifest
    {
        public string ProductBaseName { get; set; }
        public string ProductCode { get; set; }
        public string BaselineDisplayName { get; set; }
        public string BaselineVersion { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string PatchCode { get; set; }

        [XmlArray("FileActions"), XmlArrayItem("FileAction")]
        public List<FileAction> FileActions { get; set; } = new List<FileAction>();

        [XmlArray("Services"), XmlArrayItem("Service")]
        public List<ServiceEntity> Services { get; set; } = new List<ServiceEntity>();
    }
}
