/*
 * Defines an attribute attached to a user, stored with the repository base fields plus a type, a
 * value and an external identifier. The resource FullName places it under User, which holds these
 * in its Attributes list. Equality and hashing extend the base with the three strings.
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
    [Resource(Name = "Attribute", FullName = "User.Attribute")]
    public class UserAttribute : AbstractRepositoryObject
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

        [DataMember(Name = "attributeType")]
        public string AttributeType { get; set; }

        [DataMember(Name = "attributeValue")]
        public string AttributeValue { get; set; }

        [DataMember(Name = "externalId")]
        public string ExternalId { get; set; }

        public UserAttribute()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // Unlike the other strings, AttributeType defaults to Group rather than empty.
            AttributeType = "Group";
            AttributeValue = "";
            ExternalId = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as UserAttribute;
            // Null or an object of any other type returns false before any field is read.
            if (other == null) return false;
            // The string members use ==, which is ordinal and case-sensitive, so Group and group
            // differ.
            return base.Equals(other) &&
                   AttributeType == other.AttributeType &&
                   AttributeValue == other.AttributeValue &&
                   ExternalId == other.ExternalId;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes exactly the members Equals compares; null strings add 0, which matches
                // Equals, where two nulls are equal.
                var hashCode = base.GetHashCode();
                hashCode = hashCode ^ (AttributeType != null ? AttributeType.GetHashCode() : 0)*397;
                hashCode = hashCode ^ (AttributeValue != null ? AttributeValue.GetHashCode() : 0)*397;
                hashCode = hashCode ^ (ExternalId != null ? ExternalId.GetHashCode() : 0)*397;
                return hashCode;
            }
        }
    }
}
