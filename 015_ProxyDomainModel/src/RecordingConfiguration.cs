/*
 * Serializable recording settings: an enabled switch plus a file path and a file name template.
 * The constructor sets both strings to empty rather than null, while Enabled keeps the bool
 * default of false.
 */
namespace Proxy.Domain.Model
{
    using System.Runtime.Serialization;

    [DataContract]
    public class RecordingConfiguration
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "fileNameTemplate")]
        public string FileNameTemplate { get; set; }

        public RecordingConfiguration()
        {
            this.FilePath = "";
            this.FileNameTemplate = "";
        }
    }

}
