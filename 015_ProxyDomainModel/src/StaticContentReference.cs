using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{

    /// <summary>
    /// Serializable reference to static content. Only members marked DataMember are written, under
    /// the camel-case names given, and the InCondensed members are the ones tagged for the
    /// condensed form. The constructor fills every string and the file list, so a new instance
    /// never holds null in them.
    /// </summary>
    [DataContract]
    public class StaticContentReference
        : AbstractRepositoryObject
        , IProxyModelObject
        , IStaticContentReferenceBase
    {
        /// <summary>
        ///     Gets or sets ID.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        /// <summary>
        ///     Gets or sets CreatedDate.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        /// <summary>
        ///     Gets or sets ModifiedDate.
        /// </summary>
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        /// <summary>
        ///     Gets or sets ModifiedByUserName.
        /// </summary>
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        /// <summary>
        ///     Gets or sets CreationType.
        /// </summary>
        [DataMember(Name = "creationType")]
        public CreationTypeEnum CreationType { get; set; }

        /// <summary>
        ///     Gets or sets StaticContentSecurityType.
        /// </summary>
        [DataMember(Name = "staticContentSecurityType")]
        public StaticContentSecurityTypeEnum StaticContentSecurityType { get; set; }

        /// <summary>
        ///     Gets or sets Files.
        /// </summary>
        [DataMember(Name = "files")]
        public List<FileReference> Files { get; set; }

        /// <summary>
        ///     Gets or sets DataLocation.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "dataLocation")]
        public string DataLocation { get; set; }
        
        /// <summary>
        ///     Gets or sets BlobId.
        /// </summary>
        [DataMember(Name = "blobId")]
        public Guid BlobId { get; set; }
        
        /// <summary>
        ///     Gets or sets Size.
        /// </summary>
        [DataMember(Name = "size")]
        public long Size { get; set; }
        
        /// <summary>
        ///     Gets or sets FileName.
        /// </summary>
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        /// <summary>
        ///     Gets or sets StaticContentDataType.
        /// </summary>
        [DataMember(Name = "staticContentDataType")]
        public StaticContentDataTypeEnum StaticContentDataType { get; set; }

        /// <summary>
        ///     Gets or sets LogicalPath.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "logicalPath")]
        public string LogicalPath { get; set; }

        /// <summary>
        ///     Gets or sets ExternalPath.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "externalPath")]
        public string ExternalPath { get; set; }

        /// <summary>
        ///     Gets or sets CachePolicy.
        /// </summary>
        [DataMember(Name = "cachePolicy")]
        public CachePolicyEnum CachePolicy { get; set; }
        
        /// <summary>
        ///     Gets or sets ServeOptions.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "serveOptions")]
        public long ServeOptions { get; set; }

        /// <summary>
        ///     Noargs constructor.
        /// </summary>
        public StaticContentReference()
        {
            
            // A new Guid() is the empty Guid. The record has no identity until one is assigned.
            ID = new Guid();
            // Both dates start at the framework's SQL minimum rather than DateTime.MinValue. This
            // keeps the default within the range the repository's date columns can hold.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            
            // New references count as Added unless a caller states another creation type.
            CreationType = CreationTypeEnum.Added;
            Files = new List<FileReference>();

            DataLocation = "";
            // Size starts at -1 rather than 0. Because Size takes part in Equals, a default record
            // never matches one whose real size is zero bytes.
            Size = -1;
            FileName = "";
            StaticContentDataType = StaticContentDataTypeEnum.File;
            LogicalPath = "";
            ExternalPath = "";
            
            // ServeOptions is a plain long, and 0 sets no option.
            ServeOptions = 0;
        }

        /// <summary>
        ///     Comparison.
        /// </summary>
        /// <param name="obj">
        ///     Object to compare
        /// </param>
        /// <returns>
        ///     Whether the objects are equal
        /// </returns>
        public override Boolean Equals(Object obj)
        {
            // The "as" cast gives null for null or for an unrelated type, so Equals returns false
            // instead of throwing.
            StaticContentReference other = obj as StaticContentReference;

            // Each string field is compared null-safely. Two nulls are equal, but null and "" are
            // not equal.
            return (other != null)
                         && base.Equals(other)
                         && CreationType.Equals(other.CreationType)
                         && StaticContentSecurityType.Equals(other.StaticContentSecurityType)
                         && (DataLocation == null ? other.DataLocation == null : DataLocation.Equals(other.DataLocation))
                         && BlobId.Equals(other.BlobId)
                         && Size.Equals(other.Size)
                         && (FileName == null ? other.FileName == null : FileName.Equals(other.FileName))
                         && StaticContentDataType.Equals(other.StaticContentDataType)
                         && (LogicalPath == null ? other.LogicalPath == null : LogicalPath.Equals(other.LogicalPath))
                         && (ExternalPath == null ? other.ExternalPath == null : ExternalPath.Equals(other.ExternalPath))
                         && CachePolicy.Equals(other.CachePolicy)
                         && ServeOptions.Equals(other.ServeOptions);
        }

        /// <summary>
        ///     Hash code.
        /// </summary>
        /// <returns>
        ///     Hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // Every term is multiplied by 397 in the default unchecked context, so a large hash
            // wraps around instead of throwing. Any field added to Equals should also be added
            // here, so that equal objects keep equal hashes.
            return base.GetHashCode()
                 ^ CreationType.GetHashCode() * 397
                 ^ StaticContentSecurityType.GetHashCode() * 397
                 ^ (DataLocation != null ? DataLocation.GetHashCode() : 0) * 397
                 ^ BlobId.GetHashCode() * 397
                 ^ Size.GetHashCode() * 397
                 ^ (FileName != null ? FileName.GetHashCode() : 0) * 397
                 ^ StaticContentDataType.GetHashCode() * 397
                 ^ (LogicalPath != null ? LogicalPath.GetHashCode() : 0) * 397
                 ^ (ExternalPath != null ? ExternalPath.GetHashCode() : 0) * 397
                 ^ CachePolicy.GetHashCode() * 397
                 ^ ServeOptions.GetHashCode() * 397;
        }
    }
}
