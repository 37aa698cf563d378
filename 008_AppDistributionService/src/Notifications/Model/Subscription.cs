using System;
using System.Runtime.Serialization;

namespace AppDistributionService.Notifications.Model
{
    /// <summary>
    /// Body sent to register a notification subscription; the three required members must be set.
    /// </summary>
    [DataContract]
    public class Subscription
    {
        [DataMember(Name = "serviceName", IsRequired = true)]
        public string ServiceName { get; set; }

        [DataMember(Name = "topic", IsRequired = true)]
        public string Topic { get; set; }

        [DataMember(Name = "entityTypeName", IsRequired = true)]
        public string EntityTypeName { get; set; }

        /// <summary>
        /// Gets or sets the change type filter for the subscription.
        /// </summary>
        [DataMember(Name = "filterChangeType")]
        public ChangeType FilterChangeType { get; set; }

        /// <summary>
        /// Gets or sets the entity id filter for the subscription.
        /// </summary>
        [DataMember(Name = "filterEntityId")]
        public Guid FilterEntityId { get; set; }

        /// <summary>
        /// Gets or sets the changed property filter for the subscription.
        /// </summary>
        [DataMember(Name = "filterChangedPropertyName")]
        public string FilterChangedPropertyName { get; set; }
    }
}
