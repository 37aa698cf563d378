/*
 * Tracks the runtime state of a schema event: when it last fired, when it runs next and how many
 * times it has been triggered. The constructor sets both dates to DateTimeUtilities.SQLMinValue
 * and the counter to 0, giving an untriggered starting state. Equals compares all three fields
 * after the base comparison. GetHashCode XORs each field's hash times 397 into the base hash, so
 * any change to the counter or either date changes equality.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "SchemaEventOperational", FullName = "SchemaEventOperational")]
    public class SchemaEventOperational : AbstractRepositoryObject , IEventOperational 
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

        [DataMember(Name = "lastEventDate")]
        public DateTime LastEventDate { get; set; }

        [InCondensed]
        [DataMember(Name = "nextExecution")]
        public DateTime NextExecution { get; set; }

        [InCondensed]
        [DataMember(Name = "timesTriggered")]
        public int TimesTriggered { get; set; }
        public SchemaEventOperational()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.LastEventDate = DateTimeUtilities.SQLMinValue;
            this.NextExecution = DateTimeUtilities.SQLMinValue;
            this.TimesTriggered = 0;
        }

        public override bool Equals(object obj)
        {
             var that = obj as SchemaEventOperational;

            if (that == null) return false;

            return base.Equals(that) &&
            this.LastEventDate.Equals(that.LastEventDate) && 
            this.NextExecution.Equals(that.NextExecution) && 
            this.TimesTriggered.Equals(that.TimesTriggered); 
        }

        /// <summary>
        /// An int hashes to its own value, so a counter of 3 contributes 3*397 = 1191. Each
        /// DateTime term is its own hash multiplied by 397 in the same way.
        /// </summary>
        public override int GetHashCode()
        {
             return base.GetHashCode() 
            ^ this.LastEventDate.GetHashCode() * 397 
            ^ this.NextExecution.GetHashCode() * 397 
             ^this.TimesTriggered.GetHashCode() * 397;
        }
    }
}
