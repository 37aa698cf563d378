/*
 * Records which seed an app was built from, by SeedId, along with a product version string and a
 * legacy flag, serialized under the DataMember names. The constructor starts SeedId as Guid.Empty
 * and the strings as empty. Equals and GetHashCode both read SeedId, ProductVersion and Legacy on
 * top of the base class result, and App is left out of both.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// App is serialized but does not take part in equality or hashing.
    /// </summary>
    [DataContract]
    public class AppSeedInfo : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "app")]
        public App App { get; set; }

        [DataMember(Name="seedId")]
        public Guid SeedId { get; set; }

        [DataMember(Name="productVersion")]
        public string ProductVersion { get; set; }

        [DataMember(Name = "legacy")]
        public bool Legacy { get; set; }

        public AppSeedInfo()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // Guid.Empty marks that no seed is set, and Equals compares Guids by value, so two
            // unset records match on this field.
            SeedId = Guid.Empty;
            ProductVersion = "";
            Legacy = false;
        }

        public override bool Equals(Object obj)
        {
            AppSeedInfo objSeedSet = obj as AppSeedInfo;
            // Each check must pass in order. ProductVersion matches when both values are null or
            // when they are equal strings under ordinal, case-sensitive comparison.
            if ((objSeedSet != null) && base.Equals(objSeedSet))
                if ((SeedId.Equals(objSeedSet.SeedId)))
                    if ((ProductVersion == null ? objSeedSet.ProductVersion == null : ProductVersion.Equals(objSeedSet.ProductVersion)))
                        if ((Legacy.Equals(objSeedSet.Legacy)))
                            return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Each field hash is scaled by 397 and XORed in, and a null ProductVersion adds 0.
            return base.GetHashCode()
                ^ SeedId.GetHashCode() * 397
                ^ (ProductVersion != null ? ProductVersion.GetHashCode() : 0) * 397
                ^ Legacy.GetHashCode() * 397
                ;
        }
    }
}
