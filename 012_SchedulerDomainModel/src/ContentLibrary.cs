/*
 * Describes a content library with an owner, a name, a type, tags, a file extension white list and
 * a list of static content references, stored as a repository entity. The constructor sets Type to
 * "Media" and creates empty lists for tags, references and custom properties, while Owner and
 * WhiteList stay null. Equality and hashing look only at the base result, Name and Type. So
 * libraries with different owners, tags or references can compare equal.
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
    [DataContract, Resource(Name = "ContentLibrary", FullName = "ContentLibrary")]
    public class ContentLibrary : AbstractRepositoryObject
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


        /* Content Library */

        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public String Name { get; set; }

        [InCondensed]
        [DataMember(Name = "type")]
        public String Type { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        [DataMember(Name = "whiteList")]
        public FileExtensionWhiteList WhiteList { get; set; }

        [DataMember(Name = "references")]
        public List<StaticContentReference> References { get; set; }

        public ContentLibrary()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            Name = "";
            // A new library is "Media" unless the caller sets another type; Equals compares this
            // string case-sensitively, so "media" would not match.
            Type = "Media";
            Tags = new List<Tag>();
            References = new List<StaticContentReference>();
        }

        #region - Equatable and overrides -

        public override bool Equals(object obj)
        {
            var other = obj as ContentLibrary;
            // Name and Type are checked with ordinal String.Equals, and null on both sides counts
            // as a match; a null or differently typed obj returns false.
            return other != null &&
                   (base.Equals(other) && (Name == null ? other.Name == null : Name.Equals(other.Name))
                       && (Type == null ? other.Type == null : Type.Equals(other.Type)));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                (Name != null ? Name.GetHashCode() : 0) * 397 ^
                (Type != null ? Type.GetHashCode() : 0) * 397;
        }

        #endregion
    }
}
