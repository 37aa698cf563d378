using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Serializable system information record. Its version strings start empty rather than null.
    /// </summary>
    [DataContract]
    public class SystemInfo
        : AbstractRepositoryObject
        , IProxyModelObject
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
        ///     Gets or sets SeedDataVersion.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "seedDataVersion")]
        public long SeedDataVersion { get; set; }

        /// <summary>
        ///     Gets or sets ProductVersion.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "productVersion")]
        public string ProductVersion { get; set; }

        /// <summary>
        ///     Gets or sets DefaultAppVersion.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "defaultAppVersion")]
        public string DefaultAppVersion { get; set; }

        /// <summary>
        ///     Noargs constructor.
        /// </summary>
        public SystemInfo()
        {
            
            // ID starts as the empty Guid until one is assigned.
            ID = new Guid();
            // The SQL minimum date keeps the default within the storage date range.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            // SeedDataVersion keeps the default long value of 0. Only the two strings need
            // explicit defaults here.
            ProductVersion = "";
            DefaultAppVersion = "";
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
            // A null argument or an argument of another type makes Equals return false.
            SystemInfo other = obj as SystemInfo;

            // SeedDataVersion and both version strings must match. The strings are compared
            // ordinally, and null is equal only to null.
            return (other != null)
                         && base.Equals(other)
                         && SeedDataVersion.Equals(other.SeedDataVersion)
                         && (ProductVersion == null ? other.ProductVersion == null : ProductVersion.Equals(other.ProductVersion))
                         && (DefaultAppVersion == null ? other.DefaultAppVersion == null : DefaultAppVersion.Equals(other.DefaultAppVersion));
        }

        /// <summary>
        ///     Hash code.
        /// </summary>
        /// <returns>
        ///     Hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // A null string adds 0, so a null version and an empty one hash differently only
            // through the string's own hash. The multiplication wraps on overflow in unchecked
            // code.
            return base.GetHashCode()
                 ^ SeedDataVersion.GetHashCode() * 397
                 ^ (ProductVersion != null ? ProductVersion.GetHashCode() : 0) * 397
                 ^ (DefaultAppVersion != null ? DefaultAppVersion.GetHashCode() : 0) * 397;
        }
    }
}
