/*
 * Describes an external-program task by Path and Parameters, alongside the shared task settings:
 * name, type, enabled flag, session timeout, retry limit, tags and custom properties. Runtime
 * state sits in a separate ExternalProgramTaskOperational reached through Operational, which holds
 * the last ExecutionResult and the next execution time. Constructors fill strings with empty text,
 * lists with new empty lists and dates with DateTimeUtilities.SQLMinValue. They leave Operational
 * and GarvovexUser null. Equality in both classes combines the base comparison with scalar fields
 * only, never the referenced objects or lists.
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
    [Resource(Name = "ExternalProgramTask", FullName = "ExternalProgramTask")]
    public class ExternalProgramTask : AbstractRepositoryObject, ITask, IModelObject {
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

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "parameters")]
        public string Parameters { get; set; }

        /// <summary>
        /// GarvovexUser is not set by the constructor and stays null until assigned.
        /// </summary>
        [DataMember(Name = "garvovexUser")]
        public User GarvovexUser { get; set; }

        [InCondensed]
        [DataMember(Name = "operational")]
        public ExternalProgramTaskOperational Operational { get; set; }

        #endregion

        #region from ITaskDistribution
        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// TaskType is not set by the constructor and keeps its enum default until assigned.
        /// </summary>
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
        /// Enabled starts true, so a newly built task is enabled by default, and MaxRetries starts
        /// at 0.
        /// </summary>
        public ExternalProgramTask() {

            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            CustomProperties = new List<CustomPropertyValue>();
            Path = "";
            Parameters = "";
            Name = "";
        
            Enabled = true;
            TaskSessionTimeout = 1440;                                  // 24 hours
            MaxRetries = 0;
            Tags = new List<Tag>();
        }

        #region Common Methods
        /// <summary>
        /// CustomProperties, GarvovexUser, Operational and Tags are not compared, so tasks differing
        /// only in those still compare equal.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as ExternalProgramTask;
            // Strings are compared null-safely: a null Path equals only another null Path and
            // never throws, while an empty Path and a null Path are unequal.
            return other != null &&
                   base.Equals(other) &&
                   (Path == null ? other.Path == null : Path.Equals(other.Path)) &&
                   (Parameters == null ? other.Parameters == null : Parameters.Equals(other.Parameters)) &&
                   (Name == null ? other.Name == null : Name.Equals(other.Name)) &&
                   TaskType.Equals(other.TaskType) &&
                   Enabled.Equals(other.Enabled) &&
                   TaskSessionTimeout.Equals(other.TaskSessionTimeout) &&
                   MaxRetries.Equals(other.MaxRetries);
        }

        /// <summary>
        /// Uses the same seven fields as Equals, each hash multiplied by 397 and XOR-ed with the
        /// base hash. Enabled true contributes 397, and TaskSessionTimeout 1440 contributes 1440 *
        /// 397 = 571680.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode() ^
                   (Path != null ? Path.GetHashCode() : 0) * 397 ^
                   (Parameters != null ? Parameters.GetHashCode() : 0) * 397 ^
                   (Name != null ? Name.GetHashCode() : 0) * 397 ^
                   TaskType.GetHashCode() * 397 ^
                   Enabled.GetHashCode() * 397 ^
                   TaskSessionTimeout.GetHashCode() * 397 ^
                   MaxRetries.GetHashCode() * 397;
        }
        #endregion
    }

    /// <summary>
    /// Holds the runtime side of an external-program task: the last recorded ExecutionResult and
    /// the next scheduled execution time.
    /// </summary>
    [DataContract]
    [Resource(Name = "ExternalProgramTaskOperational", FullName = "ExternalProgramTaskOperational")]
    public class ExternalProgramTaskOperational : AbstractRepositoryObject, ITaskOperational, IModelObject {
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

        public ExternalProgramTaskOperational() {

            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
         
            // LastExecutionResult is not set here and stays null until assigned.
            NextExecution = DateTimeUtilities.SQLMinValue;
        }

        #region Common Methods
        /// <summary>
        /// Only NextExecution is compared beyond the base, so two records with different
        /// LastExecutionResult values compare equal.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as ExternalProgramTaskOperational;
            return other != null &&
                   base.Equals(other) &&
                   NextExecution.Equals(other.NextExecution);
        }

        /// <summary>
        /// Mixes only NextExecution, times 397, into the base hash, matching what Equals compares.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode() ^
                   NextExecution.GetHashCode() * 397;
        }
        #endregion
    }
}
