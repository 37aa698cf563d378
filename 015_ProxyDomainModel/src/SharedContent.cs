/*
 * A serializable shared-content record that holds four descriptive strings (Name, Type,
 * Description and Uri), an Owner, lists of custom properties, tags, references and metadata, and a
 * FileExtensionWhiteList. The constructor gives each string an empty value and each list an empty
 * instance, while Owner and WhiteList start null. Equals and GetHashCode use only the inherited
 * comparison and the four strings. Editing the lists, the owner or the whitelist therefore changes
 * neither equality nor hash.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class SharedContent : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "customProperties")] 
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "owner")] 
        public User Owner { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "name")] 
        public string Name { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "type")] 
        public string Type { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "description")] 
        public string Description { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "uri")] 
        public string Uri { get; set; }

        [DataMember(Name = "tags")] 
        public List<Tag> Tags { get; set; }

        [DataMember(Name = "whiteList")] 
        public FileExtensionWhiteList WhiteList { get; set; }

        [DataMember(Name = "references")]
        public List<StaticContentReference> References { get; set; }

        /// <summary>
        /// MetaData carries InCondensedAttribute, unlike the other lists in this class.
        /// </summary>
        [InCondensedAttribute]
        [DataMember(Name = "metaData")] 
        public List<SharedContentMetaData> MetaData { get; set; }

        public SharedContent()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            Name = "";
            Type = "";
            Description = "";
            Uri = "";
            Tags = new List<Tag>();
            // Each list is created here, so items can be added to a new instance without a null
            // check. Owner and WhiteList are not assigned and still need one.
            References = new List<StaticContentReference>();
            MetaData = new List<SharedContentMetaData>();
        }

        public override bool Equals(object obj)
        {
            var other = obj as SharedContent;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            // Each string uses an ordinal, case-sensitive comparison, and null equals only null. A
            // Description of "" and a null Description therefore differ.
            if (Name != null ? !Name.Equals(other.Name) : other.Name != null) return false;
            if (Type != null ? !Type.Equals(other.Type) : other.Type != null) return false;
            if (Description != null ? !Description.Equals(other.Description) : other.Description != null) return false;
            if (Uri != null ? !Uri.Equals(other.Uri) : other.Uri != null) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Name, Type, Description and Uri share the multiplier 397, so equal values in two of
            // them cancel out. For example, Name and Type both set to "doc" contribute 0 together,
            // and a null string contributes 0 on its own.
            return base.GetHashCode() ^ (Name != null ? Name.GetHashCode() : 0) * 397 ^ (Type != null ? Type.GetHashCode() : 0) * 397 ^ (Description != null ? Description.GetHashCode() : 0) * 397 ^ (Uri != null ? Uri.GetHashCode() : 0) * 397;
        }
    }
}
