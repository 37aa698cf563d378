/*
 * Holds one custom property value as a string together with the CustomPropertyDefinition it
 * belongs to. Equality and hashing use the base fields and Value only. Two values with the same
 * text and base fields therefore match even when they point at different definitions.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class CustomPropertyValue : AbstractRepositoryObject, IProxyModelObject
    {
        #region AbstractRepositoryObject fields

        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        #endregion
        
        [InCondensed]
        [DataMember(Name = "value")]
        public string Value { get; set; }
        
        /// <summary>
        /// The constructor leaves this null.
        /// </summary>
        [DataMember(Name = "definition")]
        public CustomPropertyDefinition Definition { get; set; }

        public CustomPropertyValue()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            Value = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as CustomPropertyValue;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject)other)) return false;
            // Value "" and Value null differ: the null branch returns other.Value != null, which
            // is true, so Equals returns false.
            if (Value == null ? other.Value != null : !Value.Equals(other.Value)) return false;
            
            return true;
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // Hashes only Value beyond the base, the same set Equals compares.
            hashCode = hashCode ^ (Value != null ? Value.GetHashCode() : 0)*397;    
            return hashCode;
        }
    }
}
