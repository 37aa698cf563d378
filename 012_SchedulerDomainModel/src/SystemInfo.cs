/*
 * Defines a serializable record of version information: a numeric seed data version plus product
 * and default app version strings. The constructor sets both strings to empty, and SeedDataVersion
 * keeps its default of 0. Equals compares all three values after the base class check, and
 * GetHashCode mixes the same three into the base hash, so the two methods stay consistent.
 */
using Scheduler.Domain.Attributes;
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "SystemInfo", FullName = "SystemInfo")]
    public class SystemInfo : AbstractRepositoryObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [InCondensed]
        [DataMember(Name = "seedDataVersion")]
        public Int64 SeedDataVersion { get; set; }

        [InCondensed]
        [DataMember(Name = "productVersion")]
        public string ProductVersion { get; set; }

        [InCondensed]
        [DataMember(Name = "defaultAppVersion")]
        public string DefaultAppVersion { get; set; }

        public SystemInfo()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";

            // The version strings start as empty rather than null, so on these fields two new
            // instances compare equal through the ordinary string comparison.
            this.ProductVersion = "";
            this.DefaultAppVersion = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as SystemInfo;

            return other != null &&
                            base.Equals(other) &&
                            SeedDataVersion.Equals(other.SeedDataVersion) &&
                            (ProductVersion == null ? other.ProductVersion == null : ProductVersion.Equals(other.ProductVersion)) &&
                            (DefaultAppVersion == null ? other.DefaultAppVersion == null : DefaultAppVersion.Equals(other.DefaultAppVersion));
        }

        /// <summary>
        /// Each term is the field's hash times 397, XORed into the running result. For example,
        /// SeedDataVersion 0 hashes to 0, so it leaves the result unchanged.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var result = base.GetHashCode();
                result = result ^ SeedDataVersion.GetHashCode() * 397;
                result = result ^ (ProductVersion != null ? ProductVersion.GetHashCode() : 0) * 397;
                result = result ^ (DefaultAppVersion != null ? DefaultAppVersion.GetHashCode() : 0) * 397;

                return result;
            }
        }

    }
}
