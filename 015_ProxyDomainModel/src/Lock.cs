/*
 * A serializable lock record holding a host name, a LockTypeEnum kind and a duration, built on
 * AbstractRepositoryObject. Equals and GetHashCode combine the base comparison with all three
 * fields.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class Lock : AbstractRepositoryObject, IProxyModelObject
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
        
        [DataMember(Name = "hostname")]
        [InCondensed]
        public string Hostname { get; set; }

        [DataMember(Name = "lockType")]       
        [InCondensed]
        public LockTypeEnum LockType { get; set; }

        [DataMember(Name = "duration")]
        [InCondensed]
        public int Duration { get; set; }

        public Lock()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Hostname = "";
            // Duration defaults to 10, and this class does not fix its unit. LockType is not set
            // here and keeps the enum's default value.
            Duration = 10;
        }

        public override bool Equals(object obj)
        {
            var result = obj as Lock;
            // Hostname is compared ordinally and case-sensitively, so host names that differ only
            // in case make two locks unequal. A null Hostname only matches null.
            return result != null && base.Equals((AbstractRepositoryObject)result) && 
                (Hostname == null ? result.Hostname == null : Hostname.Equals(result.Hostname)) &&
                LockType.Equals(result.LockType) &&
                Duration.Equals(result.Duration);
        }

        public override int GetHashCode()
        {
            // The default Duration of 10 hashes to 10, which adds 10 * 397 = 3970 into the XOR.
            return base.GetHashCode() ^ (Hostname != null ? Hostname.GetHashCode() : 0) * 397 ^ LockType.GetHashCode() * 397 ^ Duration.GetHashCode() * 397;
        }
    }
}
