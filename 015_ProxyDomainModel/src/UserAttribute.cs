/*
 * Holds one typed attribute attached to a user, made of a type string, a value string and an
 * external id, serialized under the DataMember names. The constructor sets the type to "Group" and
 * the other strings to empty. Equals and GetHashCode both read the three strings on top of the
 * base class result, so equal attributes hash alike.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// All three strings take part in equality, so changing any of them changes whether the
    /// attribute matches another one.
    /// </summary>
    [DataContract]
    public class UserAttribute : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "attributeType")]
        public string AttributeType { get; set; }

        [DataMember(Name = "attributeValue")]
        public string AttributeValue { get; set; }

        [DataMember(Name = "externalId")]
        public string ExternalId { get; set; }

        /// <summary>
        /// AttributeType starts as "Group" rather than "", so a fresh attribute does not match one
        /// whose type was cleared to "".
        /// </summary>
        public UserAttribute()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            AttributeType = "Group";
            AttributeValue = "";
            ExternalId = "";
        }

        public override bool Equals(Object obj)
        {
            UserAttribute objUserAttribute = obj as UserAttribute;
            // Each check runs in order and returns false on the first mismatch. Two null strings
            // match, but null and "" do not, and non-null strings use ordinal, case-sensitive
            // comparison, so "Group" and "group" differ.
            if ((objUserAttribute != null) && base.Equals(objUserAttribute))
                if ((AttributeType == null ? objUserAttribute.AttributeType == null : AttributeType.Equals(objUserAttribute.AttributeType)))
                    if ((AttributeValue == null ? objUserAttribute.AttributeValue == null : AttributeValue.Equals(objUserAttribute.AttributeValue)))
                        if ((ExternalId == null ? objUserAttribute.ExternalId == null : ExternalId.Equals(objUserAttribute.ExternalId)))
                            return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Each string hash is scaled by 397 and XORed in, and a null string adds 0.
            return base.GetHashCode()
                ^ (AttributeType != null ? AttributeType.GetHashCode() : 0) * 397
                ^ (AttributeValue != null ? AttributeValue.GetHashCode() : 0) * 397
                ^ (ExternalId != null ? ExternalId.GetHashCode() : 0) * 397
                ;
        }
    }
}
