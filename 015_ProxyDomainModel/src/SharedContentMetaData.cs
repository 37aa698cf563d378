/*
 * A serializable key/value string pair, used as the element type of SharedContent.MetaData, that
 * also carries the shared repository fields. The constructor sets both strings to empty values.
 * After the inherited comparison, both strings take part in equality and hashing.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class SharedContentMetaData : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensedAttribute]
        [DataMember(Name = "id")] 
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")] 
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")] 
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "key")] 
        public string Key { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "value")] 
        public string Value { get; set; }

        public SharedContentMetaData()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Key = "";
            Value = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as SharedContentMetaData;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            // Key and Value are compared ordinally, and null equals only null, so "true" and
            // "True" count as different values.
            if (Key != null ? !Key.Equals(other.Key) : other.Key != null) return false;
            if (Value != null ? !Value.Equals(other.Value) : other.Value != null) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Key and Value share the same multiplier. A pair whose Key equals its Value therefore
            // adds nothing beyond the base hash, and swapping Key with Value leaves the hash
            // unchanged.
            return base.GetHashCode() ^ (Key != null ? Key.GetHashCode() : 0) * 397 ^ (Value != null ? Value.GetHashCode() : 0) * 397;
        }
    }
}
