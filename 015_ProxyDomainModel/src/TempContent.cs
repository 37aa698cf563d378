using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Serializable temporary content record. It carries the same content fields as
    /// StaticContentReference, plus expiry and single-serve settings.
    /// </summary>
    [DataContract]
    public class TempContent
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
        ///     Gets or sets Owner.
        /// </summary>
        [DataMember(Name = "owner")]
        public User Owner { get; set; }

        /// <summary>
        ///     Gets or sets ExpirationDate.
        /// </summary>
        [DataMember(Name = "expirationDate")]
        public DateTime ExpirationDate { get; set; }
        
        /// <summary>
        ///     Gets or sets ServeOnce.
        /// </summary>
        [DataMember(Name = "serveOnce")]
        public bool ServeOnce { get; set; }
        
        /// <summary>
        ///     Gets or sets AnonymousOwnerUserId.
        /// </summary>
        [DataMember(Name = "anonymousOwnerUserId")]
        public string AnonymousOwnerUserId { get; set; }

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
        public TempContent()
        {
            
            // ID starts as the empty Guid until one is assigned.
            ID = new Guid();
            // The SQL minimum date keeps the default within the storage date range.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            // The expiration date also starts at the SQL minimum, so a default record carries the
            // earliest storable expiry.
            ExpirationDate = DateTimeUtilities.SQLMinValue;
            // By default the content is not limited to a single serve.
            ServeOnce = false;
            // The anonymous owner id is "" rather than null. In Equals, "" and null count as
            // different.
            AnonymousOwnerUserId = "";
            DataLocation = "";
            // Size starts at -1, so a default record never equals one whose real size is 0 bytes.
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
            // A null argument or a non-TempContent argument makes Equals return false.
            TempContent other = obj as TempContent;

            // The expiry, the serve flag, the anonymous owner and every content field must all
            // match. Strings compare null-safely and ordinally.
            return (other != null)
                         && base.Equals(other)
                         && ExpirationDate.Equals(other.ExpirationDate)
                         && ServeOnce.Equals(other.ServeOnce)
                         && (AnonymousOwnerUserId == null ? other.AnonymousOwnerUserId == null : AnonymousOwnerUserId.Equals(other.AnonymousOwnerUserId))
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
            // This covers the same fields as Equals, so equal records hash alike. Products by 397
            // wrap on overflow in unchecked code.
            return base.GetHashCode()
                 ^ ExpirationDate.GetHashCode() * 397
                 ^ ServeOnce.GetHashCode() * 397
                 ^ (AnonymousOwnerUserId != null ? AnonymousOwnerUserId.GetHashCode() : 0) * 397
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
