/*
 * Carries the runtime state of a generic task: its last execution result and its next execution
 * time. With no constructor, NextExecution starts at default(DateTime), which is
 * DateTime.MinValue, rather than the SQLMinValue used by UserSyncTaskOperational. Equality is left
 * entirely to the base class.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    public class TaskOperational : AbstractRepositoryObject, ITaskOperational 
    {
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [DataMember(Name = "lastExecutionResult")]
        public ExecutionResult LastExecutionResult { get; set; }

        [DataMember(Name = "nextExecution")]
        public DateTime NextExecution { get; set; }
    }
}
