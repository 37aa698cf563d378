/*
 * Holds one license record as a data contract whose members serialize under the camelCase names
 * given in each DataMember attribute. The constructor gives every member a non-null default: empty
 * strings, Guid.Empty, DateTimeUtilities.SQLMinValue dates, ProductEnum.Standard and false flags.
 * Equals and GetHashCode work as a pair. Both first defer to the base object and then fold in the
 * same fifteen license-specific members, so two records are equal only when the base check and
 * every one of those members agree.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;


namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "License", FullName = "License")]
    public class License : AbstractRepositoryObject
    {
        /// <summary>
        /// ID, CreatedDate, ModifiedDate and ModifiedByUserName override base members so they can
        /// carry their own DataMember names. Equals below does not compare these four itself; any
        /// comparison of them happens inside base.Equals.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "lef")]
        public string Lef { get; set; }

        [DataMember(Name = "serial")]
        public string Serial { get; set; }

        [DataMember(Name = "check")]
        public string Check { get; set; }

        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "organization")]
        public string Organization { get; set; }

        [DataMember(Name = "product")]
        public ProductEnum Product { get; set; }

        [DataMember(Name = "numberOfCores")]
        public int NumberOfCores { get; set; }

        [DataMember(Name = "isExpired")]
        public bool IsExpired { get; set; }

        [DataMember(Name = "expiredReason")]
        public string ExpiredReason { get; set; }

        [DataMember(Name = "isBlacklisted")]
        public bool IsBlacklisted { get; set; }

        [DataMember(Name = "isInvalid")]
        public bool IsInvalid { get; set; }

        [DataMember(Name = "isSubscription")]
        public bool IsSubscription { get; set; }

        [DataMember(Name = "isCloudServices")]
        public bool IsCloudServices { get; set; }

        [DataMember(Name = "isElastic")]
        public bool IsElastic { get; set; }

        /// <summary>
        /// Sets every string to "" rather than leaving it null, and starts NumberOfCores at -1,
        /// Product at ProductEnum.Standard and all flags at false. These are the values an unfilled
        /// License carries into Equals and GetHashCode.
        /// </summary>
        public License():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.Lef = "";
            this.Serial = "";
            this.Check = "";
            this.Key = "";
            this.Name = "";
            this.Organization = "";
            this.Product = ProductEnum.Standard;
            this.NumberOfCores = -1;
            this.IsExpired = false;
            this.ExpiredReason = "";
            this.IsBlacklisted = false;
            this.IsInvalid = false;
            this.IsSubscription = false;
            this.IsCloudServices = false;
            this.IsElastic = false;
        }

        /// <summary>
        /// Returns false for null or for any object that is not a License. Otherwise it requires
        /// base.Equals to pass and then checks each member in turn, stopping at the first mismatch.
        /// For strings a null only matches a null, so a member set to null differs from one left at
        /// the constructor's "".
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as License;
            return p != null && ((base.Equals((object)p)) && 
				((Lef == null)? (p.Lef == null) : Lef.Equals(p.Lef))&&
				((Serial == null)? (p.Serial == null) : Serial.Equals(p.Serial))&&
				((Check == null)? (p.Check == null) : Check.Equals(p.Check))&&
				((Key == null)? (p.Key == null) : Key.Equals(p.Key))&&
				((Name == null)? (p.Name == null) : Name.Equals(p.Name))&&
				((Organization == null)? (p.Organization == null) : Organization.Equals(p.Organization))&&
				Product.Equals(p.Product)&&
				NumberOfCores.Equals(p.NumberOfCores)&&
				IsExpired.Equals(p.IsExpired)&&
				((ExpiredReason == null)? (p.ExpiredReason == null) : ExpiredReason.Equals(p.ExpiredReason))&&
				IsBlacklisted.Equals(p.IsBlacklisted)&&
				IsInvalid.Equals(p.IsInvalid)&&
				IsSubscription.Equals(p.IsSubscription)&&
				IsCloudServices.Equals(p.IsCloudServices)&&
				IsElastic.Equals(p.IsElastic));
        }

        /// <summary>
        /// Because * binds tighter than ^, each member's hash is multiplied by 397 on its own, and
        /// the products are XORed together; null strings contribute 0. For example, NumberOfCores
        /// at its default -1 adds -397, and IsExpired adds 397 when true and 0 when false. Only the
        /// members that Equals compares are folded in, so equal objects give equal hashes as long
        /// as base.GetHashCode agrees with base.Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^
                        (Lef != null ? Lef.GetHashCode() : 0)  * 397 ^
 						(Serial != null ? Serial.GetHashCode() : 0)  * 397 ^
 						(Check != null ? Check.GetHashCode() : 0)  * 397 ^
 						(Key != null ? Key.GetHashCode() : 0)  * 397 ^
 						(Name != null ? Name.GetHashCode() : 0)  * 397 ^
 						(Organization != null ? Organization.GetHashCode() : 0)  * 397 ^
 						Product.GetHashCode()  * 397 ^
 						NumberOfCores.GetHashCode()  * 397 ^
 						IsExpired.GetHashCode()  * 397 ^
 						(ExpiredReason != null ? ExpiredReason.GetHashCode() : 0)  * 397 ^
 						IsBlacklisted.GetHashCode()  * 397 ^
 						IsInvalid.GetHashCode()  * 397 ^
 						IsSubscription.GetHashCode()  * 397 ^
 						IsCloudServices.GetHashCode()  * 397 ^
 						IsElastic.GetHashCode()  * 397;
        }
    }
}
