/*
 * Carries the two size limits of an app content quota, maximum file size and maximum library size,
 * as 64-bit values, alongside the identity and audit fields required by AbstractRepositoryObject.
 * Equals adds both limits to the base comparison, and GetHashCode mixes them into the base hash.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class AppContentQuota : AbstractRepositoryObject, IProxyModelObject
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

        
        [InCondensed]
        [DataMember(Name = "maxFileSize")]
        public long MaxFileSize { get; set; }
        
        [InCondensed]
        [DataMember(Name = "maxLibrarySize")]
        public long MaxLibrarySize { get; set; }

        public AppContentQuota()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            // Both limits start at -1 rather than 0; nothing here gives that value a special
            // meaning, and Equals compares it like any other value.
            MaxFileSize = -1;
            MaxLibrarySize = -1;
        }

        public override bool Equals(object obj)
        {
            var other = obj as AppContentQuota;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject)other)) return false;
            // Two quotas with the same base fields but MaxFileSize -1 and 1024 differ here and
            // return false.
            if (!MaxFileSize.Equals(other.MaxFileSize)) return false;
            if (!MaxLibrarySize.Equals(other.MaxLibrarySize)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // long.GetHashCode folds the 64-bit value into an int before the multiply by 397; the
            // fields hashed here must stay the same set that Equals compares.
            hashCode = hashCode ^ MaxFileSize.GetHashCode()*397;
            hashCode = hashCode ^ MaxLibrarySize.GetHashCode()*397;
            return hashCode;
        }
    }
}
