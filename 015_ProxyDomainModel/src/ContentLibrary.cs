/*
 * Describes a content library as a repository object: a name and type, an owner, tags, a file
 * extension white list and a list of static content references. Equals and GetHashCode look only
 * at the base fields plus Name and Type. The owner, tags, white list, references and custom
 * properties can therefore change without changing equality.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ContentLibrary : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        #endregion

        [DataMember(Name = "owner")] 
        public User Owner { get; set; }

        [InCondensed]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [InCondensed]
        [DataMember(Name = "type")]
        public string Type { get; set; }
        
        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }
        
        [DataMember(Name = "whiteList")]
        public FileExtensionWhiteList WhiteList { get; set; }
        
        [DataMember(Name = "references")]
        public List<StaticContentReference> References { get; set; }

        public ContentLibrary()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            Name = "";
            // Type defaults to "Media" while Name starts empty; Owner and WhiteList are left null,
            // so callers must check them before use.
            Type = "Media";
            Tags = new List<Tag>();
            References = new List<StaticContentReference>();
        }

        public override bool Equals(object obj)
        {
            var other = obj as ContentLibrary;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject)other)) return false;
            // A null Name equals only a null Name; otherwise string.Equals compares ordinally, so
            // "Media" and "media" differ.
            if (Name == null ? other.Name != null : !Name.Equals(other.Name)) return false;
            if (Type == null ? other.Type != null : !Type.Equals(other.Type)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // Hashes exactly the fields compared in Equals; adding a field to one means adding it
            // to the other, so equal libraries keep equal hashes.
            hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;    
            hashCode = hashCode ^ (Type != null ? Type.GetHashCode() : 0)*397;    
            return hashCode;
        }
    }
}
