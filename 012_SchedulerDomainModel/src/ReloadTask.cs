/*
 * Describes a reload task tied to an App, with the shared task settings (name, type, enabled flag,
 * session timeout in minutes, retry limit, tags, custom properties) plus an IsManuallyTriggered
 * flag. Its runtime state sits in a ReloadTaskOperational holding the last ExecutionResult and the
 * next execution time. The constructors fill strings, lists and dates with empty values or
 * DateTimeUtilities.SQLMinValue, and they leave App and Operational null. Equality combines the
 * base comparison with scalar fields only, so App, Tags, CustomProperties and Operational never
 * affect it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model {
    [DataContract]
    [Resource(Name = "ReloadTask", FullName = "ReloadTask")]
    public class ReloadTask : AbstractRepositoryObject, ITask, IModelObject {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }
        #region from ITask
        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "app")]
        public App App { get; set; }

        /// <summary>
        /// Starts false. Unlike any field of the external-program task outside the shared set, it
        /// takes part in Equals and GetHashCode.
        /// </summary>
        [DataMember(Name = "isManuallyTriggered")]
        public bool IsManuallyTriggered { get; set; }

        [InCondensed]
        [DataMember(Name = "operational")]
        public ReloadTaskOperational Operational { get; set; }

        #endregion

        #region from ITaskDistribution
        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "taskType")]
        public TaskTypeEnum TaskType { get; set; }

        [InCondensed]
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [InCondensed]
        [DataMember(Name = "taskSessionTimeout")]
        public int TaskSessionTimeout { get; set; }     // in minutes

        [InCondensed]
        [DataMember(Name = "maxRetries")]
        public int MaxRetries { get; set; }
        
        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }
        #endregion

        /// <summary>
        /// Enabled starts true and MaxRetries at 0, while TaskType is not assigned and keeps its
        /// enum default.
        /// </summary>
        public ReloadTask() {

            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            CustomProperties = new List<CustomPropertyValue>();
            IsManuallyTriggered = false;
            Name = "";
            
            Enabled = true;
            TaskSessionTimeout = 1440;                                  // 24 hours
            MaxRetries = 0;
            Tags = new List<Tag>();
        }

        #region Common Methods
        public override bool Equals(object obj) {
            var other = obj as ReloadTask;
            // Name is compared null-safely. Because App is ignored, two tasks on different apps
            // with matching settings compare equal.
            return other != null &&
                   base.Equals(other) &&
                   IsManuallyTriggered.Equals(other.IsManuallyTriggered) && 
                   (Name == null ? other.Name == null : Name.Equals(other.Name)) &&
                   TaskType.Equals(other.TaskType) &&
                   Enabled.Equals(other.Enabled) &&
                   TaskSessionTimeout.Equals(other.TaskSessionTimeout) &&
                   MaxRetries.Equals(other.MaxRetries);
        }

        /// <summary>
        /// Each field hash is multiplied by 397 and XOR-ed with the base hash. IsManuallyTriggered
        /// true adds 397, MaxRetries 2 adds 794, and a null Name adds 0.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode() ^
                   IsManuallyTriggered.GetHashCode() * 397 ^
                   (Name != null ? Name.GetHashCode() : 0) * 397 ^
                   TaskType.GetHashCode() * 397 ^
                   Enabled.GetHashCode() * 397 ^
                   TaskSessionTimeout.GetHashCode() * 397 ^
                   MaxRetries.GetHashCode() * 397;
        }
        #endregion
    }

    /// <summary>
    /// Holds the runtime side of a reload task: the last recorded ExecutionResult and the next
    /// scheduled execution time.
    /// </summary>
    [DataContract]
    [Resource(Name = "ReloadTaskOperational", FullName = "ReloadTaskOperational")]
    public class ReloadTaskOperational : AbstractRepositoryObject, ITaskOperational, IModelObject {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }
        #region from ITaskDistribution
        [InCondensed]
        [DataMember(Name = "lastExecutionResult")]
        public ExecutionResult LastExecutionResult { get; set; }

        [InCondensed]
        [DataMember(Name = "nextExecution")]
        public DateTime NextExecution { get; set; }
        #endregion

        public ReloadTaskOperational() {

            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            // NextExecution starts at DateTimeUtilities.SQLMinValue, and LastExecutionResult stays
            // null until assigned.
            NextExecution = DateTimeUtilities.SQLMinValue;
        }

        #region Common Methods
        /// <summary>
        /// Beyond the base, only NextExecution is compared; LastExecutionResult is ignored.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as ReloadTaskOperational;
            return other != null &&
                   base.Equals(other) &&
                   NextExecution.Equals(other.NextExecution);
        }

        /// <summary>
        /// Combines the base hash with NextExecution times 397, covering the same fields as Equals.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode() ^
                   NextExecution.GetHashCode() * 397;
        }
        #endregion
    }
}
