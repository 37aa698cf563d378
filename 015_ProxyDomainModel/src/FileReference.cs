/*
 * A serializable record of a file, described by location, size, hash, sync direction and file
 * type, built on AbstractRepositoryObject. The constructor gives every string a non-null starting
 * value. Equals and GetHashCode combine the base comparison with all five of these fields.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class FileReference : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "location")]
        [InCondensed]
        public string Location { get; set; }

        [DataMember(Name = "size")]
        [InCondensed]
        public long Size { get; set; }

        [DataMember(Name = "hash")]
        [InCondensed]
        public string Hash { get; set; }

        [DataMember(Name = "syncDirection")]
        public SyncDirectionEnum SyncDirection { get; set; }

        [DataMember(Name = "fileType")]
        [InCondensed]
        public FileTypeEnum FileType { get; set; }

        public FileReference()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Location = "";
            // Size starts at -1 rather than 0, so a fresh instance never equals one whose Size has
            // been set to 0.
            Size = -1;
            Hash = "";
            // SyncDirection starts as BiDirectional. FileType is not set here and keeps the enum's
            // default value.
            SyncDirection = SyncDirectionEnum.BiDirectional;
        }

        public override bool Equals(object obj)
        {
            var result = obj as FileReference;
            // Location and Hash use ordinal, case-sensitive string equality, so the same path or
            // hash in a different letter case counts as a different reference. A null value only
            // matches null.
            return result != null && base.Equals((AbstractRepositoryObject)result) && 
                (Location == null ? result.Location == null : Location.Equals(result.Location)) &&
                Size.Equals(result.Size) &&
                (Hash == null ? result.Hash == null : Hash.Equals(result.Hash)) &&
                SyncDirection.Equals(result.SyncDirection) &&
                FileType.Equals(result.FileType);
        }

        public override int GetHashCode()
        {
            // Multiplication runs before XOR, so each field hash is scaled by 397 on its own and
            // then folded into the base hash.
            return base.GetHashCode() ^
                (Location != null ? Location.GetHashCode() : 0) * 397 ^
                Size.GetHashCode() * 397 ^ (Hash != null ? Hash.GetHashCode() : 0) * 397 ^
                SyncDirection.GetHashCode() * 397 ^
                FileType.GetHashCode() * 397;
        }
    }
}
