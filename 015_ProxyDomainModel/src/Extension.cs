/*
 * Describes an extension as a repository object with an owner, a name, tags, a file extension
 * white list and static content references. Equality and hashing use the base fields plus Name
 * only. Ownership, tags, the white list, references and custom properties can differ between equal
 * extensions.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class Extension : AbstractRepositoryObject, IProxyModelObject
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
        
        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }
        
        [DataMember(Name = "whiteList")]
        public FileExtensionWhiteList WhiteList { get; set; }
        
        [DataMember(Name = "references")]
        public List<StaticContentReference> References { get; set; }

        /// <summary>
        /// Owner and WhiteList stay null, while Tags, References and CustomProperties start as
        /// empty lists.
        /// </summary>
        public Extension()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            Name = "";
            Tags = new List<Tag>();
            References = new List<StaticContentReference>();
        }

        public override bool Equals(object obj)
        {
            var other = obj as Extension;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject)other)) return false;
            // Two extensions with the same base fields and Name match even if one has tags and the
            // other none.
            if (Name == null ? other.Name != null : !Name.Equals(other.Name)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // Name is the only field added to the base hash, matching Equals.
            hashCode = hashCode ^ (Name != null ? Name.GetHashCode() : 0)*397;    
            return hashCode;
        }
    }
}
