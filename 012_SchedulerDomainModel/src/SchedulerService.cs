/*
 * Describes a scheduler service node carrying custom properties, a server node configuration,
 * service settings and tags. The constructor creates empty lists and a new
 * SchedulerServiceSettings but leaves ServerNodeConfiguration null. Equals and GetHashCode defer
 * wholly to the base, so none of these members affect equality.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using System.Collections.Generic;

namespace Scheduler.Domain.Model {
    [DataContract]
    [Resource(Name = "SchedulerService", FullName = "SchedulerService")]
    public class SchedulerService : AbstractRepositoryObject {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }
        
        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "serverNodeConfiguration")]
        public ServerNodeConfiguration ServerNodeConfiguration { get; set; }

        [DataMember(Name = "settings")]
        public SchedulerServiceSettings Settings { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        public SchedulerService() {
            ID = default(Guid);
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            // Settings is built here so a new service never starts with a null Settings, unlike
            // ServerNodeConfiguration.
            Settings = new SchedulerServiceSettings();
            Tags = new List<Tag>();
        }

        #region Common Methods
        /// <summary>
        /// Two services are equal whenever the base comparison matches, whatever their settings,
        /// configuration or tags differ in. A non-SchedulerService yields false.
        /// </summary>
        public override bool Equals(object obj) {
            var other = obj as SchedulerService;
            return other != null &&
                   base.Equals(other);
        }

        /// <summary>
        /// Returns the base hash unchanged, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode();
        }
        #endregion
    }
}
