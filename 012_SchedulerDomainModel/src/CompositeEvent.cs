/*
 * Holds a composite event as a serialized data contract: its name, enabled flag and event type, a
 * time constraint, a list of rules, an operational record and three task references, each written
 * under the name in its DataMember attribute. The constructor gives every new instance an empty
 * ID, the SQL minimum date for both timestamps, a fresh time constraint carrying its own defaults
 * and an empty rule list, so those members are non-null until a caller replaces them. Equality and
 * hashing look only at the base object, Name, Enabled and EventType.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "CompositeEvent",FullName = "CompositeEvent")]
    public class CompositeEvent : AbstractRepositoryObject, IEvent, IModelObject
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

        [DataMember(Name = "timeConstraint")]
        public CompositeEventTimeConstraint TimeConstraint { get; set; }

        /// <summary>
        /// Starts as an empty list after construction, not null; each rule in it carries its own
        /// state, task references and operational record.
        /// </summary>
        [DataMember(Name = "compositeRules")]
        public List<CompositeEventRule> CompositeRules { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        [DataMember(Name = "operational")]
        [InCondensed]
        public CompositeEventOperational Operational { get; set; }

        [DataMember(Name = "name")]
        [InCondensed]
        public string Name { get; set; }

        [DataMember(Name = "enabled")]
        [InCondensed]
        public bool Enabled { get; set; }

        [DataMember(Name = "eventType")]
        [InCondensed]
        public EventTypeEnum EventType { get; set; }
        /// <summary>
        /// None of the three task references is set by the constructor, so each starts null.
        /// </summary>
        [DataMember(Name = "reloadTask")]
        public ReloadTask ReloadTask { get; set; }
        [DataMember(Name = "userSyncTask")]
        public UserSyncTask UserSyncTask { get; set; }
        [DataMember(Name = "externalProgramTask")]
        public ExternalProgramTask ExternalProgramTask { get; set; }

        public CompositeEvent()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            TimeConstraint = new CompositeEventTimeConstraint();
            CompositeRules = new List<CompositeEventRule>();
            Name = "";
            // New composite events start enabled, while Event, which has no constructor, keeps the
            // bool default of false.
            Enabled = true;
            EventType = EventTypeEnum.Composite;
        }

        /// <summary>
        /// Equal when the base comparison passes and Name, Enabled and EventType match; a null Name
        /// equals only another null Name. The time constraint, rules, operational record and tasks
        /// are not compared, and an object of any other type gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            CompositeEvent other = obj as CompositeEvent;
            return ((other != null) &&
                    (base.Equals(other)) &&
                    ((this.Name == null) ? other.Name == null : this.Name.Equals(other.Name)) &&
                    (this.Enabled.Equals(other.Enabled)) &&
                    (this.EventType.Equals(other.EventType)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // A null Name adds 0. Each term is a field hash times 397 XORed in, and unchecked
                // lets a product past int range wrap instead of throwing. Any field added to
                // Equals belongs here too, so that equal objects keep equal hashes.
                hashCode = hashCode ^ ((Name != null ? Name.GetHashCode() : 0) * 397);
                hashCode = hashCode ^ (Enabled.GetHashCode() * 397);
                hashCode = hashCode ^ (EventType.GetHashCode() * 397);
                return hashCode;
            }
        }
    }
}
