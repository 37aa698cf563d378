/*
 * A serializable record that pairs a seed id with a version, built on AbstractRepositoryObject.
 * Equals and GetHashCode combine the base comparison with SeedId and Version.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class RemovedSystemRule : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "seedId")]
        public Guid SeedId { get; set; }

        [DataMember(Name = "version")]
        public int Version { get; set; }

        public RemovedSystemRule()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            // SeedId and Version are not set here, so a fresh instance keeps the Guid and int
            // defaults until a caller fills them.
            ModifiedByUserName = "";
        }

        public override bool Equals(object obj)
        {
            var result = obj as RemovedSystemRule;
            // Both fields are value types, so these comparisons need no null checks.
            return result != null && base.Equals((AbstractRepositoryObject)result) &&
                SeedId.Equals(result.SeedId) &&
                Version.Equals(result.Version);
        }

        public override int GetHashCode()
        {
            // Version hashes to itself, so a Version of 3 adds 3 * 397 = 1191 into the XOR.
            return base.GetHashCode() ^ SeedId.GetHashCode() * 397 ^ Version.GetHashCode() * 397;
        }
    }
}
