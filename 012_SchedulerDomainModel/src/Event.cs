/*
 * Plain data contract for an event with a name, enabled flag, event type and three task
 * references, plus the standard repository ID, timestamps and modifier name. With no constructor,
 * Equals or GetHashCode declared, a new instance holds type defaults, Enabled false, a null Name
 * and the zero value of EventTypeEnum, and equality is whatever the base class provides.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;

namespace Scheduler.Domain.Model
{
    [DataContract]
    public class Event : AbstractRepositoryObject, IEvent, IModelObject
    {
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "eventType")]
        public EventTypeEnum EventType { get; set; }
        [DataMember(Name = "reloadTask")]
        public ReloadTask ReloadTask { get; set; }
        [DataMember(Name = "userSyncTask")]
        public UserSyncTask UserSyncTask { get; set; }
        [DataMember(Name = "externalProgramTask")]
        public ExternalProgramTask ExternalProgramTask { get; set; }
    }
}
