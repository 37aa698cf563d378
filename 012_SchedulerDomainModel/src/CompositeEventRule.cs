/*
 * Describes one rule of a composite event: the task state it is set to, references to three kinds
 * of task, and an operational record, all serialized under their DataMember names. A
 * CompositeEvent keeps these in its CompositeRules list. The constructor sets the usual empty ID
 * and SQL minimum dates and a RuleState of TaskSuccessful, and leaves the task references and
 * Operational null.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "Rule",FullName = "CompositeEvent.Rule")]
    public class CompositeEventRule : AbstractRepositoryObject
    {
        [DataMember(Name = "id")]
        [InCondensed]
        public override Guid ID { get; set; }
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        /// <summary>
        /// Defaults to TaskSuccessful, while CompositeEventRuleOperational.CurrentState uses the
        /// same enum but starts at Undefined.
        /// </summary>
        [DataMember(Name = "ruleState")]
        public RuleStateEnum RuleState { get; set; }

        [DataMember(Name = "reloadTask")]
        public ReloadTask ReloadTask { get; set; }

        [DataMember(Name = "userSyncTask")]
        public UserSyncTask UserSyncTask { get; set; }

        [DataMember(Name = "externalProgramTask")]
        public ExternalProgramTask ExternalProgramTask { get; set; }

        [DataMember(Name = "operational")]
        [InCondensed]
        public CompositeEventRuleOperational Operational { get; set; }

        public CompositeEventRule()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            RuleState = RuleStateEnum.TaskSuccessful;
        }

        /// <summary>
        /// Only the base comparison and RuleState decide equality; the task references and
        /// Operational are not compared, and an object of another type gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            CompositeEventRule other = obj as CompositeEventRule;
            return ((other != null) &&
                    (base.Equals(other)) &&
                    (this.RuleState.Equals(other.RuleState)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // Mirrors Equals: only RuleState, times 397, is XORed into the base hash,
                // unchecked.
                hashCode = hashCode ^ (RuleState.GetHashCode() * 397);
                return hashCode;
            }
        }
    }
}
