/*
 * Models a generic task with a name, type, enabled flag, session timeout, retry limit and tags,
 * serialized under camelCase names. It declares no constructor and no Equals or GetHashCode
 * override. Equality and hashing therefore come from the base class, and every property starts at
 * its language default, with Tags null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    public class Task : AbstractRepositoryObject, ITask 
    {
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "taskType")]
        public TaskTypeEnum TaskType { get; set; }

        [DataMember(Name = "enabled")]
        public Boolean Enabled { get; set; }

        [DataMember(Name = "taskSessionTimeout")]
        public int TaskSessionTimeout { get; set; }

        [DataMember(Name = "maxRetries")]
        public int MaxRetries { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

    }
}
