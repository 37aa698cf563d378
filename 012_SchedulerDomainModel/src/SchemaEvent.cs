/*
 * Models a scheduled event: its time zone and daylight-saving handling, start and expiration
 * dates, schedule strings, increment option, name, enabled flag and type. It also holds references
 * to an operational record and to a reload, user-sync or external-program task. The constructor
 * fills the schedule fields with fixed defaults but leaves Operational and all three task
 * references null, so callers must assign the ones they need. Equals and GetHashCode cover the
 * same nine fields on top of the base comparison. The filter array, the operational record and the
 * task references are excluded from both.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "SchemaEvent", FullName = "SchemaEvent")]
    public class SchemaEvent : AbstractRepositoryObject, IEvent 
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

        [DataMember(Name = "timeZone")]
        public string TimeZone { get; set; }

        [DataMember(Name = "daylightSavingTime")]
        public DaylightSavingTimeEnum DaylightSavingTime { get; set; }

        [DataMember(Name = "startDate")]
        public DateTime StartDate { get; set; }

        [DataMember(Name = "expirationDate")]
        public DateTime ExpirationDate { get; set; }

        [DataMember(Name = "schemaFilterDescription")]
        public String[] SchemaFilterDescription { get; set; }

        [DataMember(Name = "incrementDescription")]
        public string IncrementDescription { get; set; }

        [DataMember(Name = "incrementOption")]
        public IncrementOptionEnum IncrementOption { get; set; }

        [InCondensed]
        [DataMember(Name = "operational")]
        public SchemaEventOperational Operational { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "enabled")]
        public Boolean Enabled { get; set; }
        
        /// <summary>
        /// The constructor does not set EventType, so a new event holds the enum's default value
        /// until it is assigned.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "eventType")]
        public EventTypeEnum EventType { get; set; }

        [DataMember(Name = "reloadTask")]
        public ReloadTask ReloadTask { get; set; }

        [DataMember(Name = "userSyncTask")]
        public UserSyncTask UserSyncTask { get; set; }

        [DataMember(Name = "externalProgramTask")]
        public ExternalProgramTask ExternalProgramTask { get; set; }
        public SchemaEvent()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            // TimeZone starts as the literal "UTC". The string comparison in Equals is ordinal and
            // case-sensitive, so a value of "utc" would not equal this default.
            this.TimeZone = "UTC";
            this.DaylightSavingTime = DaylightSavingTimeEnum.ObserveDaylightSavingTime;
            this.StartDate = DateTimeUtilities.SQLMinValue;
            this.ExpirationDate = DateTimeUtilities.SQLMinValue;
            // Each new event gets its own one-element array, so changing one event's filter
            // entries does not change another event's.
            this.SchemaFilterDescription = new String[] { "* * - * * * * *" };
            this.IncrementDescription = "0 0 0 0";
            this.IncrementOption = IncrementOptionEnum.once;
            this.Name = "";
            this.Enabled = true;
        }

        public override bool Equals(object obj)
        {
             var that = obj as SchemaEvent;

            if (that == null) return false;

            // String fields use a null-aware pattern: two nulls count as equal, a null and a
            // non-null do not, and otherwise string.Equals decides.
            return base.Equals(that) &&
            (this.TimeZone == null ? that.TimeZone == null : this.TimeZone.Equals(that.TimeZone)) && 
            this.DaylightSavingTime.Equals(that.DaylightSavingTime) && 
            this.StartDate.Equals(that.StartDate) && 
            this.ExpirationDate.Equals(that.ExpirationDate) && 
            (this.IncrementDescription == null ? that.IncrementDescription == null : this.IncrementDescription.Equals(that.IncrementDescription)) && 
            this.IncrementOption.Equals(that.IncrementOption) && 
            (this.Name == null ? that.Name == null : this.Name.Equals(that.Name)) && 
            this.Enabled.Equals(that.Enabled) && 
            this.EventType.Equals(that.EventType); 
        }

        public override int GetHashCode()
        {
             // A null string contributes 0 before the multiply, which matches the null-aware
             // Equals. Every other term is the field hash times 397, XORed into the base hash.
             return base.GetHashCode() 
            ^ (this.TimeZone != null ? this.TimeZone.GetHashCode() : 0) * 397 
            ^ this.DaylightSavingTime.GetHashCode() * 397 
             ^this.StartDate.GetHashCode() * 397
             ^this.ExpirationDate.GetHashCode() * 397
             ^(this.IncrementDescription != null ? this.IncrementDescription.GetHashCode() : 0) * 397
             ^this.IncrementOption.GetHashCode() * 397
             ^(this.Name != null ? this.Name.GetHashCode() : 0) * 397
             ^this.Enabled.GetHashCode() * 397
             ^this.EventType.GetHashCode() * 397; 
        }
    }
}
