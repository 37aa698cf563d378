/*
 * A serializable white list of FileExtension entries, tied to a ContentLibraryType and carrying
 * two flags. Equals and GetHashCode combine the base comparison with LibraryType, IsDefault and
 * ModifiedByCustomer. The FileExtensions list is left out, so two white lists with different
 * entries but the same type and flags compare equal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class FileExtensionWhiteList : AbstractRepositoryObject, IProxyModelObject
    {
        [DataMember(Name = "id")]
        [InCondensed]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "libraryType")]
        [InCondensed]
        public ContentLibraryType LibraryType { get; set; }

        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }

        [DataMember(Name = "modifiedByCustomer")]
        public bool ModifiedByCustomer { get; set; }

        [DataMember(Name = "fileExtensions")]
        public List<FileExtension> FileExtensions { get; set; }
        
        public FileExtensionWhiteList()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // The list starts empty rather than null, so callers can add entries to a new instance
            // straight away.
            FileExtensions = new List<FileExtension>();
        }
        
        public override bool Equals(object obj)
        {
            var result = obj as FileExtensionWhiteList;
            return result != null && 
                   base.Equals((AbstractRepositoryObject)result) && 
                   LibraryType.Equals(result.LibraryType) && 
                   IsDefault.Equals(result.IsDefault) && 
                   ModifiedByCustomer.Equals(result.ModifiedByCustomer);
        }

        public override int GetHashCode()
        {
            // Each term is multiplied by 397 before the XOR, because * binds tighter than ^. A
            // bool hashes to 1 or 0, so IsDefault and ModifiedByCustomer both true give 397 ^ 397
            // = 0, the same as both false. Equals still tells those two cases apart.
            return base.GetHashCode() ^ LibraryType.GetHashCode() * 397 ^ IsDefault.GetHashCode() * 397 ^ ModifiedByCustomer.GetHashCode() * 397;
        }
    }
}
