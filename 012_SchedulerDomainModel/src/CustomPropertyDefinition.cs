/*
 * Defines a custom property: its name, its value type, the allowed choice values, the object types
 * it applies to and a description. CustomPropertyValue points back to a definition through its
 * Definition member. The constructor sets ValueType to "Text" and makes both arrays empty rather
 * than null. Equality and hashing use the base result with Name, ValueType and Description.
 * ChoiceValues and ObjectTypes are left out, so definitions that differ only in their choices or
 * target types compare equal.
 */
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Resource(Name = "CustomPropertyDefinition", FullName = "CustomPropertyDefinition")]
    public class CustomPropertyDefinition : AbstractRepositoryObject
    {
        /* Standard Entity Items */

        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }


        /* Custom Property Definition */

        [InCondensed]
        [DataMember(Name = "name")]
        public String Name { get; set; }

        [InCondensed]
        [DataMember(Name = "valueType")]
        public String ValueType { get; set; }

        [InCondensed]
        [DataMember(Name = "choiceValues")]
        public String[] ChoiceValues { get; set; }

        [DataMember(Name = "objectTypes")]
        public String[] ObjectTypes { get; set; }

        [DataMember(Name = "description")]
        public String Description { get; set; }


        public CustomPropertyDefinition()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            Name = "";
            ValueType = "Text";
            // Empty arrays let callers enumerate ChoiceValues and ObjectTypes on a new instance
            // without a null check.
            ChoiceValues = new String[0];
            ObjectTypes = new String[0];
            Description = "";
        }

        #region - Equatable and overrides -

        public override bool Equals(object obj)
        {
            var other = obj as CustomPropertyDefinition;
            // The string == operator compares ordinally and treats two nulls as equal, in step
            // with the null guards in GetHashCode.
            return other != null &&
                (base.Equals(other) && (Name == other.Name) && (ValueType == other.ValueType) && (Description == other.Description));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                (Name != null ? Name.GetHashCode() : 0) * 397 ^
                (ValueType != null ? ValueType.GetHashCode() : 0) * 397 ^
                (Description != null ? Description.GetHashCode() : 0) * 397;
        }

        #endregion
    }
}
