/*
 * Holds one value of a custom property as a string, together with the CustomPropertyDefinition it
 * belongs to. Lists of these fill the CustomProperties members of several other entities, such as
 * DataConnection and ContentLibrary. Value starts empty and Definition starts null.
 */
using Newtonsoft.Json;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Resource(Name = "CustomPropertyValue", FullName = "CustomPropertyValue")]
    public class CustomPropertyValue : AbstractRepositoryObject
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


        /* Custom Property Value */

        [InCondensed]
        [DataMember(Name = "value")]
        public String Value { get; set; }

        [DataMember(Name = "definition")]
        public CustomPropertyDefinition Definition { get; set; }


        public CustomPropertyValue()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            Value = "";
        }

        #region - Equatable and overrides -

        public override bool Equals(object obj)
        {
            var other = obj as CustomPropertyValue;
            // Only the base result and Value are compared, so two values with the same text but
            // different definitions are equal when the base comparison holds. GetHashCode hashes
            // the same fields.
            return other != null &&
                (base.Equals(other) && (Value == other.Value));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                (Value != null ? Value.GetHashCode() : 0) * 397;
        }

        #endregion
    }
}
