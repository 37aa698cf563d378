/*
 * Plain data contract carrying an event's TimesTriggered count with the standard repository
 * fields. With no constructor, the count starts at 0 and ModifiedByUserName at null, and equality
 * and hashing come from the base class.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;

namespace Scheduler.Domain.Model
{
    [DataContract]
    public class EventOperational : AbstractRepositoryObject, IEventOperational, IModelObject
    {
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "timesTriggered")]
        public int TimesTriggered { get; set; }
    }
}
