/*
 * Records the outcome of one task execution as a serializable repository object. ExecutionResult
 * holds identifiers, node, status, timing and script-log fields, plus a list of
 * ExecutionResultDetail entries, each a typed and timestamped message. Both classes expose their
 * members under the camel-case names given in their DataMember attributes. Their constructors set
 * strings to empty text and dates to DateTimeUtilities.SQLMinValue instead of leaving them null or
 * at the DateTime default. Each class overrides Equals and GetHashCode by combining the base
 * implementation with its own scalar fields, so the Details list plays no part in a result's
 * equality.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model {
    [DataContract]
    [Resource(Name = "ExecutionResult", FullName = "ExecutionResult")]
    public class ExecutionResult : AbstractRepositoryObject {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        /// <summary>
        /// TaskID, ExecutionID, AppID and ExecutingNodeID are not set by the constructor and keep
        /// their default value until assigned.
        /// </summary>
        [DataMember(Name = "taskID")]
        public Guid TaskID { get; set; }

        [DataMember(Name = "executionID")]
        public Guid ExecutionID { get; set; }

        [DataMember(Name = "appID")]
        public Guid AppID { get; set; }

        [DataMember(Name = "executingNodeID")]
        public Guid ExecutingNodeID { get; set; }

        [InCondensed]
        [DataMember(Name = "executingNodeName")]
        public string ExecutingNodeName { get; set; }       // Both available, the name of the node sometimes is missing from config so we have the ID

        [InCondensed]
        [DataMember(Name = "status")]
        public TaskExecutionStatus Status { get; set; }

        [InCondensed]
        [DataMember(Name = "startTime")]
        public DateTime StartTime { get; set; }

        [InCondensed]
        [DataMember(Name = "stopTime")]
        public DateTime StopTime { get; set; }

        /// <summary>
        /// Duration is stored as given, and nothing in this class derives it from StartTime and
        /// StopTime, so the three can disagree unless the writer sets them together.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "duration")]
        public int Duration { get; set; }

        [InCondensed]
        [DataMember(Name = "fileReferenceID")]
        public Guid FileReferenceID { get; set; }

        [InCondensed]
        [DataMember(Name = "scriptLogAvailable")]
        public bool ScriptLogAvailable { get; set; }

        /// <summary>
        /// The constructor creates this list empty, so entries can be added at once; the list is
        /// left out of Equals and GetHashCode.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "details")]
        public List<ExecutionResultDetail> Details { get; set; }

        [InCondensed]
        [DataMember(Name = "scriptLogLocation")]
        public string ScriptLogLocation { get; set; }

        [InCondensed]
        [DataMember(Name = "scriptLogSize")]
        public long ScriptLogSize { get; set; }

        public ExecutionResult() {

            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
           
            ExecutingNodeName = "";
            
            StartTime = DateTimeUtilities.SQLMinValue;
            StopTime = DateTimeUtilities.SQLMinValue;
           
            ScriptLogAvailable = false;
            Details = new List<ExecutionResultDetail>();
            ScriptLogLocation = "";
            // ScriptLogSize starts at -1 rather than 0, while Status, Duration and FileReferenceID
            // keep their type defaults.
            ScriptLogSize = -1;

        }

        #region Common Methods
        /// <summary>
        /// The as cast gives null for null or for any object that is not an ExecutionResult, so
        /// both return false. Otherwise equality needs base equality and matching values for every
        /// own field except Details.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as ExecutionResult;
            return other != null &&
                   base.Equals(other) &&
                   TaskID.Equals(other.TaskID) &&
                   ExecutionID.Equals(other.ExecutionID) &&
                   AppID.Equals(other.AppID) &&
                   ExecutingNodeID.Equals(other.ExecutingNodeID) && 
                   (ExecutingNodeName == null ? other.ExecutingNodeName == null : ExecutingNodeName.Equals(other.ExecutingNodeName)) &&
                   Status.Equals(other.Status) &&
                   StartTime.Equals(other.StartTime) &&
                   StopTime.Equals(other.StopTime) &&
                   Duration.Equals(other.Duration) &&
                   FileReferenceID.Equals(other.FileReferenceID) &&
                   ScriptLogAvailable.Equals(other.ScriptLogAvailable) &&
                   (ScriptLogLocation == null ? other.ScriptLogLocation == null : ScriptLogLocation.Equals(other.ScriptLogLocation)) &&
                   ScriptLogSize.Equals(other.ScriptLogSize);
        }

        /// <summary>
        /// Each field hash is multiplied by 397 before XOR-ing, since * binds tighter than ^, and a
        /// null string contributes 0. For example, Duration 5 adds 5 * 397 = 1985, and
        /// ScriptLogAvailable true adds 1 * 397 = 397. It covers exactly the fields Equals
        /// compares, so equal results hash alike as long as the base pair agrees.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode() ^
                   TaskID.GetHashCode() * 397 ^
                   ExecutionID.GetHashCode() * 397 ^
                   AppID.GetHashCode() * 397 ^
                   ExecutingNodeID.GetHashCode() * 397 ^
                   (ExecutingNodeName != null ? ExecutingNodeName.GetHashCode() : 0) * 397 ^
                   Status.GetHashCode() * 397 ^
                   StartTime.GetHashCode() * 397 ^
                   StopTime.GetHashCode() * 397 ^
                   Duration.GetHashCode() * 397 ^
                   FileReferenceID.GetHashCode() * 397 ^
                   ScriptLogAvailable.GetHashCode() * 397 ^
                   (ScriptLogLocation != null ? ScriptLogLocation.GetHashCode() : 0) * 397 ^
                   ScriptLogSize.GetHashCode() * 397;
        }
        #endregion

    }

    /// <summary>
    /// Holds one message attached to an ExecutionResult, typed by DetailsType and stamped with its
    /// own DetailCreatedDate, kept apart from the repository CreatedDate.
    /// </summary>
    [DataContract]
    [Resource(Name = "Detail", FullName = "ExecutionResult.Detail")]
    public class ExecutionResultDetail : AbstractRepositoryObject {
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
        [DataMember(Name = "detailsType")]
        public DetailsTypeEnum DetailsType { get; set; }

        [InCondensed]
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [InCondensed]
        [DataMember(Name = "detailCreatedDate")]
        public DateTime DetailCreatedDate { get; set; }

        public ExecutionResultDetail( ) {
            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Message = "";
            // DetailsType is not assigned here and keeps its enum default until set.
            DetailCreatedDate = DateTimeUtilities.SQLMinValue; 
        }

        #region Common Methods
        /// <summary>
        /// Compares base, DetailsType, Message (null-safely) and DetailCreatedDate; any other type,
        /// including ExecutionResult, yields false.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as ExecutionResultDetail;
            return other != null &&
                   base.Equals(other) && 
                   DetailsType.Equals(other.DetailsType) &&
                   (Message == null ? other.Message == null : Message.Equals(other.Message)) &&
                   DetailCreatedDate.Equals(other.DetailCreatedDate);
        }

        /// <summary>
        /// Uses the same scheme as ExecutionResult: each own field hash is multiplied by 397 and
        /// XOR-ed with the base hash, with a null Message adding 0.
        /// </summary>
        public override int GetHashCode() {

            return base.GetHashCode()^
                   DetailsType.GetHashCode() * 397 ^
                   (Message != null ? Message.GetHashCode() : 0) * 397 ^
                   DetailCreatedDate.GetHashCode() * 397;
        }
        #endregion
    }
}
