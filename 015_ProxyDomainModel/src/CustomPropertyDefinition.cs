/*
 * Defines a custom property: its name, value type, allowed choice values, the object types it
 * applies to and a description. It derives from AbstractRepositoryObject but has no
 * CustomProperties list of its own. Equality covers the base fields plus Name, ValueType and
 * Description. The two arrays are left out of both Equals and GetHashCode.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class CustomPropertyDefinition : AbstractRepositoryObject, IProxyModelObject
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
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "valueType")]
        public string ValueType { get; set; }
        
        [InCondensed]
        [DataMember(Name = "choiceValues")]
        public string[] ChoiceValues { get; set; }
        
        [DataMember(Name = "objectTypes")]
        public string[] ObjectTypes { get; set; }
        
        [DataMember(Name = "description")]
        public string Description { get; set; }

        public CustomPropertyDefinition()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            Name = "";
            // ValueType defaults to "Text"; ChoiceValues and ObjectTypes start as empty arrays,
            // not null, so new definitions can be enumerated at once.
            ValueType = "Text";
            ChoiceValues = new string[0];
            ObjectTypes = new string[0];
            Description = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as CustomPropertyDefinition;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject)other)) return false;
            // ChoiceValues and ObjectTypes are not compared, so two definitions that differ only
            // in their allowed choices still count as equal.
            if (Name == null ? other.Name != null : !Name.Equals(other.Name)) return false;
            if (ValueType == null ? other.ValueType != null : !ValueType.Equals(other.ValueType)) return false;
            if (Description == null ? other.Description != null : !Description.Equals(other.Description)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // Each string adds its hash times 397, or 0 when null, matching the null-equals-null
            // rule in Equals.
            hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (ValueType != null ? ValueType.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (Description != null ? Description.GetHashCode() : 0)*397;    
            return hashCode;
        }
    }
}
