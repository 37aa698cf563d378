/*
 * Holds the runtime state of a user-sync task: the last execution result and the next execution
 * time. The constructor sets NextExecution to DateTimeUtilities.SQLMinValue but leaves
 * LastExecutionResult unassigned. Equals and GetHashCode consider only NextExecution and the base
 * comparison. Two records that differ only in their last execution result therefore compare equal
 * and hash alike.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "UserSyncTaskOperational", FullName = "UserSyncTaskOperational")]
    public class UserSyncTaskOperational : AbstractRepositoryObject, ITaskOperational 
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [InCondensed]
        [DataMember(Name = "lastExecutionResult")]
        public ExecutionResult LastExecutionResult { get; set; }

        [InCondensed]
        [DataMember(Name = "nextExecution")]
        public DateTime NextExecution { get; set; }
        public UserSyncTaskOperational()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.NextExecution = DateTimeUtilities.SQLMinValue;
        }

        public override bool Equals(object obj)
        {
             var that = obj as UserSyncTaskOperational;

            if (that == null) return false;

            return base.Equals(that) &&
            this.NextExecution.Equals(that.NextExecution); 
        }

        public override int GetHashCode()
        {
             // The single term is NextExecution's hash times 397 XORed into the base hash,
             // matching the one field that Equals checks.
             return base.GetHashCode() 
             ^this.NextExecution.GetHashCode() * 397;
        }
    }
}
