/*
 * Records the run-time state of one composite-event rule, a time stamp and a RuleStateEnum value,
 * next to the standard repository fields, serialized as a data contract. A CompositeEventRule
 * points to one through its Operational property. The constructor sets TimeStamp to the same SQL
 * minimum date as the audit timestamps and CurrentState to Undefined. Equality and hashing both
 * cover these two values on top of the base object.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "CompositeEventRuleOperational", FullName = "CompositeEventRuleOperational")]
    public class CompositeEventRuleOperational : AbstractRepositoryObject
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

        [DataMember(Name = "timeStamp")]
        [InCondensed]
        public DateTime TimeStamp { get; set; }

        [DataMember(Name = "currentState")]
        [InCondensed]
        public RuleStateEnum CurrentState { get; set; }

        public CompositeEventRuleOperational()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // Uses the SQL minimum date, not DateTime.MinValue, matching the other date fields of
            // a new object.
            TimeStamp = DateTimeUtilities.SQLMinValue;
            CurrentState = RuleStateEnum.Undefined;
        }

        /// <summary>
        /// Equal only when the base comparison, TimeStamp and CurrentState all match; DateTime
        /// equality compares ticks, so two stamps one tick apart are unequal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            CompositeEventRuleOperational other = obj as CompositeEventRuleOperational;
            return ((other != null) &&
                    (base.Equals(other)) &&
                    (this.TimeStamp.Equals(other.TimeStamp)) &&
                    (this.CurrentState.Equals(other.CurrentState)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // TimeStamp and CurrentState are each multiplied by 397 and XORed in, unchecked;
                // since both terms use the same multiplier and XOR, swapping these two lines does
                // not change the result.
                hashCode = hashCode ^ (TimeStamp.GetHashCode() * 397);
                hashCode = hashCode ^ (CurrentState.GetHashCode() * 397);
                return hashCode;
            }
        }
    }
}
