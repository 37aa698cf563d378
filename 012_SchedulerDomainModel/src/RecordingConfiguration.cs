/*
 * Holds recording options as a data contract with camelCase wire names; the constructor starts
 * both strings as empty rather than null, while Enabled keeps the bool default false.
 */
using System.Runtime.Serialization;
using Scheduler.Domain.Model.Interfaces.Common;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "RecordingConfiguration", FullName = "RecordingConfiguration")]
    public class RecordingConfiguration : IModelObject
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "filePath")]
        public string FilePath { get; set; }

        [DataMember(Name = "fileNameTemplate")]
        public string FileNameTemplate { get; set; }

        /// <summary>
        /// base() calls object's constructor, since IModelObject is an interface and the class has
        /// no other base.
        /// </summary>
        public RecordingConfiguration():base()
        {

            FilePath = "";
            FileNameTemplate = "";

        }
 
    }
}
