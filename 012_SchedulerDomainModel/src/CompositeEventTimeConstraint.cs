/*
 * Holds the time window of a composite event as four separate integer parts, days, hours, minutes
 * and seconds, plus the standard repository fields, all serialized under their DataMember names.
 * CompositeEvent creates one of these in its own constructor, so every new composite event starts
 * with the defaults set here. Nothing here combines the parts or checks their ranges, so values
 * such as 90 minutes or negative hours are stored as given.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
	[Resource(Name = "TimeConstraint", FullName = "CompositeEvent.TimeConstraint")]
	public class CompositeEventTimeConstraint : AbstractRepositoryObject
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

        [DataMember(Name = "days")]
        public int Days { get; set; }

        [DataMember(Name = "hours")]
        public int Hours { get; set; }

        [DataMember(Name = "minutes")]
        public int Minutes { get; set; }

        [DataMember(Name = "seconds")]
        public int Seconds { get; set; }

        public CompositeEventTimeConstraint()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            // Default values
            Days = 0;
            // Hours at 6 is the only nonzero default, giving a window of 0 days, 6 hours, 0
            // minutes and 0 seconds.
            Hours = 6;
            Minutes = 0;
            Seconds = 0;
        }

        /// <summary>
        /// All four parts must match one by one: 0 days with 24 hours and 1 day with 0 hours are
        /// unequal, although they cover the same span.
        /// </summary>
        public override bool Equals(Object obj)
        {
            CompositeEventTimeConstraint other = obj as CompositeEventTimeConstraint;
            return ((other != null) &&
                    (base.Equals(other)) &&
                    (this.Days.Equals(other.Days)) &&
                    (this.Hours.Equals(other.Hours)) &&
                    (this.Minutes.Equals(other.Minutes)) &&
                    (this.Seconds.Equals(other.Seconds)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // Each part hashes to its own int value, times 397, XORed in without overflow
                // checks; with the defaults Hours adds 6 × 397 = 2382 and the zero parts add 0.
                hashCode = hashCode ^ (Days.GetHashCode() * 397);
                hashCode = hashCode ^ (Hours.GetHashCode() * 397);
                hashCode = hashCode ^ (Minutes.GetHashCode() * 397);
                hashCode = hashCode ^ (Seconds.GetHashCode() * 397);
                return hashCode;
            }
        }
	}
}
