/*
 * A serializable registration record that names a service, a topic and an entity type, plus three
 * filter fields: change type, entity id and changed property name. Equals and GetHashCode combine
 * the base comparison with all six fields. Two registrations that differ only in one filter are
 * therefore distinct, both as dictionary keys and in equality checks.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class MqChangeNotificationRegistration : AbstractRepositoryObject, IProxyModelObject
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
        
        [DataMember(Name = "serviceName")]
        [InCondensed]
        public string ServiceName { get; set; }

        [DataMember(Name = "topic")]
        [InCondensed]
        public string Topic { get; set; }

        [DataMember(Name = "entityTypeName")]
        [InCondensed]
        public string EntityTypeName { get; set; }

        [DataMember(Name = "filterChangeType")]
        [InCondensed]
        public ChangeType FilterChangeType { get; set; }

        [DataMember(Name = "filterEntityId")]
        [InCondensed]
        public Guid FilterEntityId { get; set; }

        [DataMember(Name = "filterChangedPropertyName")]
        [InCondensed]
        public string FilterChangedPropertyName { get; set; }

        public MqChangeNotificationRegistration()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            ServiceName = "";
            Topic = "";
            EntityTypeName = "";
            // FilterChangeType is set explicitly to ChangeType.Undefined. FilterEntityId is parsed
            // from a constant string on every construction.
            FilterChangeType = ChangeType.Undefined;
            FilterEntityId = Guid.Parse("00000000-0000-0000-0000-000000000000");
            // Unlike the other strings, this filter starts as null, not empty. Equals treats null
            // and "" as different values, so a registration with an empty property name never
            // equals a freshly built one.
            FilterChangedPropertyName = null;
        }

        public override bool Equals(object obj)
        {
            var result = obj as MqChangeNotificationRegistration;
            // The three name strings use ordinal, case-sensitive matching, so a Topic or
            // EntityTypeName that differs only in case gives a different registration. The last
            // clause tests FilterChangedPropertyName from the non-null side first, but it keeps
            // the same rule that null only matches null.
            return result != null && base.Equals((AbstractRepositoryObject)result) &&
                   (ServiceName == null ? result.ServiceName == null : ServiceName.Equals(result.ServiceName)) &&
                   (Topic == null ? result.Topic == null : Topic.Equals(result.Topic)) &&
                   (EntityTypeName == null ? result.EntityTypeName == null : EntityTypeName.Equals(result.EntityTypeName)) &&
                   FilterChangeType.Equals(result.FilterChangeType) &&
                   FilterEntityId.Equals(result.FilterEntityId) &&
                   (FilterChangedPropertyName != null ? FilterChangedPropertyName.Equals(result.FilterChangedPropertyName) : result.FilterChangedPropertyName == null);
        }

        public override int GetHashCode()
        {
            // There are six terms, each scaled by 397 and XORed onto the base hash. A null string
            // contributes 0, which matches Equals, where null is equal only to null.
            return base.GetHashCode() ^
                   (ServiceName != null ? ServiceName.GetHashCode() : 0) * 397 ^
                   (Topic != null ? Topic.GetHashCode() : 0) * 397 ^
                   (EntityTypeName != null ? EntityTypeName.GetHashCode() : 0) * 397 ^
                   FilterChangeType.GetHashCode() * 397 ^
                   FilterEntityId.GetHashCode() * 397 ^
                   (FilterChangedPropertyName != null ? FilterChangedPropertyName.GetHashCode() : 0) * 397;
        }
    }
}
