/*
 * Holds the state of one task execution: the SchedulerService node running it, the ExecutionResult
 * being built, the abort deadline and reason, the retry count, the app and user, and references to
 * a ReloadTask, UserSyncTask and ExternalProgramTask. The constructor sets dates to
 * DateTimeUtilities.SQLMinValue, Retries to 0, AbortReason to Undefined and User to an empty
 * string. Every object reference is left null until assigned.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model {
    [DataContract]
    [Resource(Name = "ExecutionSession", FullName = "ExecutionSession")]
    public class ExecutionSession : AbstractRepositoryObject {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [InCondensed]
        [DataMember(Name = "executingNode")]
        public SchedulerService ExecutingNode { get; set; }

        [InCondensed]
        [DataMember(Name = "executionResult")]
        public ExecutionResult ExecutionResult { get; set; }

        /// <summary>
        /// AbortAt starts at DateTimeUtilities.SQLMinValue, and nothing here derives it from a
        /// task's TaskSessionTimeout.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "abortAt")]
        public DateTime AbortAt { get; set; }

        [DataMember(Name = "retries")]
        public int Retries { get; set; }

        [InCondensed]
        [DataMember(Name = "abortReason")]
        public AbortReasonEnum AbortReason { get; set; }

        [DataMember(Name = "app")]
        public App App { get; set; }

        [DataMember(Name = "user")]
        public String User { get; set; }

        [InCondensed]
        [DataMember(Name = "reloadTask")]
        public ReloadTask ReloadTask { get; set; }
        
        [InCondensed]
        [DataMember(Name = "userSyncTask")]
        public UserSyncTask UserSyncTask { get; set; }

        [InCondensed]
        [DataMember(Name = "externalProgramTask")]
        public ExternalProgramTask ExternalProgramTask { get; set; }

        public ExecutionSession() {

            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
           
            AbortAt = DateTimeUtilities.SQLMinValue;
            Retries = 0;
            AbortReason = AbortReasonEnum.Undefined;                  
           
            User = "";
        }

        #region Common Methods
        /// <summary>
        /// Only the base, AbortAt, Retries, AbortReason and User are compared, with User checked
        /// null-safely. ExecutingNode, ExecutionResult, App and the three task references are
        /// ignored, so sessions pointing at different tasks can still compare equal.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as ExecutionSession;
            return other != null &&
                   base.Equals(other) &&
                   AbortAt.Equals(other.AbortAt) &&
                   Retries.Equals(other.Retries) &&
                   AbortReason.Equals(other.AbortReason) &&
                   (User != null ? User.Equals(other.User) : other.User == null);
        }

        /// <summary>
        /// Each compared field's hash is multiplied by 397 and XOR-ed into the base hash. Retries 3
        /// contributes 3 * 397 = 1191, and a null User contributes 0.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode() ^
                   AbortAt.GetHashCode() * 397 ^
                   Retries.GetHashCode() * 397 ^
                   AbortReason.GetHashCode() * 397 ^
                   (User != null ? User.GetHashCode() : 0) * 397;
        }
        #endregion
    }
}
