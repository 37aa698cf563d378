/*
 * Describes one change: its change type, the changed object's type and ID, the names of the
 * changed properties, the engine involved, and the node, host and context it came from, with
 * created and modified dates. It derives from nothing and has no Equals override.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ExternalChangeInfo 
    {       
        /// <summary>
        /// The constructor does not set ChangeType, so it starts at the enum's zero value; ObjectID
        /// and OriginatorNodeID start as Guid.Empty.
        /// </summary>
        [DataMember(Name = "changeType")]
        public ChangeType ChangeType { get; set; }

        [DataMember(Name = "objectType")]
        public string ObjectType { get; set; }

        [DataMember(Name = "objectID")]
        public Guid ObjectID { get; set; }

        [DataMember(Name = "changedProperties")]
        public string[] ChangedProperties { get; set; }

        [DataMember(Name = "engineID")]
        public string EngineID { get; set; }

        [DataMember(Name = "engineType")]
        public string EngineType { get; set; }

        [DataMember(Name = "originatorNodeID")]
        public Guid OriginatorNodeID { get; set; }

        [DataMember(Name = "originatorHostName")]
        public string OriginatorHostName { get; set; }

        [DataMember(Name = "originatorContextID")]
        public string OriginatorContextID { get; set; }
        
        [DataMember(Name = "createdDate")]
        public DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public DateTime ModifiedDate { get; set; }

        public ExternalChangeInfo()
        {
            ObjectType = "";
            // ChangedProperties starts as an empty array, so new objects can be enumerated without
            // a null check.
            ChangedProperties = new string[0];
            EngineID = "";
            EngineType = "";
            OriginatorHostName = "";
            OriginatorContextID = "";
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
        }
    }
}
