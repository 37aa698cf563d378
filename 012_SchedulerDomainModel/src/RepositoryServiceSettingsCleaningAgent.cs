/*
 * Holds the cleaning agent settings nested under RepositoryService.Settings: an interval and two
 * thresholds, all plain integers. The constructor seeds them with 1440, 7 and 120. Equals and
 * GetHashCode compare exactly these three values after the base object check.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;


namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "CleaningAgent", FullName = "RepositoryService.Settings.CleaningAgent")]
    public class RepositoryServiceSettingsCleaningAgent : AbstractRepositoryObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "cleaningInterval")]
        public int CleaningInterval { get; set; }

        [DataMember(Name = "databaseCleaningThreshold")]
        public int DatabaseCleaningThreshold { get; set; }

        [DataMember(Name = "inMemoryCleaningThreshold")]
        public int InMemoryCleaningThreshold { get; set; }

        /// <summary>
        /// No range check is applied to the three integers here or in their setters, so zero or
        /// negative values are stored as given. Only the defaults set here are known to be
        /// positive.
        /// </summary>
        public RepositoryServiceSettingsCleaningAgent():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.CleaningInterval = 1440;
            this.DatabaseCleaningThreshold = 7;
            this.InMemoryCleaningThreshold = 120;
        }

        /// <summary>
        /// Returns true only for another cleaning agent whose base check passes and whose interval
        /// and both thresholds match value for value.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as RepositoryServiceSettingsCleaningAgent;
            return p != null && ((base.Equals((object)p))&& 
				CleaningInterval.Equals(p.CleaningInterval)&&
				DatabaseCleaningThreshold.Equals(p.DatabaseCleaningThreshold)&&
				InMemoryCleaningThreshold.Equals(p.InMemoryCleaningThreshold));
        }

        /// <summary>
        /// Each integer hashes to itself. With the defaults the terms are 1440*397 = 571680, 7*397
        /// = 2779 and 120*397 = 47640, each XORed onto the base hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode()  ^
 						CleaningInterval.GetHashCode()  * 397 ^
 						DatabaseCleaningThreshold.GetHashCode()  * 397 ^
 						InMemoryCleaningThreshold.GetHashCode()  * 397;
        }
    }
}
