/*
 * Holds the run-time trigger count of a composite event, TimesTriggered, next to the standard
 * repository ID, timestamps and modifier name, all serialized as a data contract. The constructor
 * starts the count at 0 with an empty ID and SQL minimum dates. Equality and hashing add only
 * TimesTriggered to the base object.
 */
using System;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "CompositeEventOperational", FullName = "CompositeEventOperational")]
    public class CompositeEventOperational : AbstractRepositoryObject, IEventOperational, IModelObject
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

        [DataMember(Name = "timesTriggered")]
        [InCondensed]
        public int TimesTriggered { get; set; }

        public CompositeEventOperational()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            TimesTriggered = 0;
        }

        /// <summary>
        /// Equal when the base comparison passes and TimesTriggered matches; an object of any other
        /// type gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            CompositeEventOperational other = obj as CompositeEventOperational;
            return ((other != null) &&
                    (base.Equals(other)) &&
                    (this.TimesTriggered.Equals(other.TimesTriggered)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // An int hashes to its own value, so a count of 3 XORs 3 × 397 = 1191 into the
                // base hash; unchecked lets large counts wrap.
                hashCode = hashCode ^ (TimesTriggered.GetHashCode() * 397);
                return hashCode;
            }
        }
    }
}
