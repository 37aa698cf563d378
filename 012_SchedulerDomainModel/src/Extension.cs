/*
 * Describes an extension with an owner, name, tags, a file extension white list and static content
 * references, stored as a repository entity. Its members match ContentLibrary's except that it has
 * no Type. The constructor creates empty tag, reference and custom property lists and leaves Owner
 * and WhiteList null. Equality and hashing use only the base result and Name. So two extensions
 * with the same name and a matching base compare equal, whatever their tags, white list or
 * references.
 */
using Newtonsoft.Json;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Resource(Name = "Extension", FullName = "Extension")]
    public class Extension : AbstractRepositoryObject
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }


        /* Extension */
        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public String Name { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        [DataMember(Name = "whiteList")]
        public FileExtensionWhiteList WhiteList { get; set; }

        [DataMember(Name = "references")]
        public List<StaticContentReference> References { get; set; }


        public Extension()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            Name = "";
            Tags = new List<Tag>();
            References = new List<StaticContentReference>();
        }

        #region - Equatable and overrides -

        public override bool Equals(object obj)
        {
            var other = obj as Extension;
            // Name is compared with ordinal, case-sensitive String.Equals, and two null names
            // count as a match; an obj that is null or not an Extension returns false.
            return other != null &&
                (base.Equals(other) && (Name == null ? other.Name == null : Name.Equals(other.Name)));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                (Name != null ? Name.GetHashCode() : 0) * 397;
        }

        #endregion
    }
}
