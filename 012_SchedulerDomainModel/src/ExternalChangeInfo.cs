/*
 * Carries the details of one change to an object: the kind of change, the object's type and ID,
 * which properties changed, the engine involved, and its origin by node, host and context. It
 * implements IModelObject, has no ID of its own and no Equals override, and is serialized under
 * the camel-case DataMember names.
 */
using Garvovex.Sense.ExtendedFramework;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Attributes.Resource(Name = "ExternalChangeInfo", FullName = "ExternalChangeInfo")]
    public class ExternalChangeInfo : IModelObject
    {
        [DataMember(Name = "changeType")]
        public ChangeType ChangeType { get; set; }

        [DataMember(Name = "objectType")]
        public String ObjectType { get; set; }

        [DataMember(Name = "objectID")]
        public Guid ObjectID { get; set; }

        [DataMember(Name = "changedProperties")]
        public String[] ChangedProperties { get; set; }

        [DataMember(Name = "engineID")]
        public String EngineID { get; set; }

        [DataMember(Name = "engineType")]
        public String EngineType { get; set; }

        [DataMember(Name = "originatorNodeID")]
        public Guid OriginatorNodeID { get; set; }

        [DataMember(Name = "originatorHostName")]
        public String OriginatorHostName { get; set; }

        [DataMember(Name = "originatorContextID")]
        public String OriginatorContextID { get; set; }

        [DataMember(Name = "createdDate")]
        public DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public DateTime ModifiedDate { get; set; }

        public ExternalChangeInfo()
        {
            ObjectType = "";
            ChangedProperties = new String[0];
            EngineID = "";
            EngineType = "";
            OriginatorHostName = "";
            OriginatorContextID = "";
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
        }
    }
}
