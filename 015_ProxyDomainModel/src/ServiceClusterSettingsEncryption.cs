/*
 * A serializable encryption settings record that holds two flags, EnableEncryptQvf and
 * EnableEncryptQvd, and an EncryptionKeyThumbprint string, all marked InCondensedAttribute. After
 * the inherited comparison, all three take part in equality and hashing. The constructor leaves
 * both flags false and sets the thumbprint to an empty string rather than null.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServiceClusterSettingsEncryption : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensedAttribute]
        [DataMember(Name = "id")] 
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")] 
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")] 
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "enableEncryptQvf")] 
        public bool EnableEncryptQvf { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "enableEncryptQvd")] 
        public bool EnableEncryptQvd { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "encryptionKeyThumbprint")] 
        public string EncryptionKeyThumbprint { get; set; }

        public ServiceClusterSettingsEncryption()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            EncryptionKeyThumbprint = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as ServiceClusterSettingsEncryption;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            if (!EnableEncryptQvf.Equals(other.EnableEncryptQvf)) return false;
            if (!EnableEncryptQvd.Equals(other.EnableEncryptQvd)) return false;
            // A null thumbprint equals only another null, so an empty string and null count as
            // different values. Non-null thumbprints are compared ordinally and case-sensitively.
            if (EncryptionKeyThumbprint != null ? !EncryptionKeyThumbprint.Equals(other.EncryptionKeyThumbprint) : other.EncryptionKeyThumbprint != null) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Worked case: both flags true give 397 ^ 397 = 0, the same contribution as both
            // false. Those two states therefore differ in hash only through the thumbprint and
            // base terms.
            return base.GetHashCode() ^ EnableEncryptQvf.GetHashCode() * 397 ^ EnableEncryptQvd.GetHashCode() * 397 ^ (EncryptionKeyThumbprint != null ? EncryptionKeyThumbprint.GetHashCode() : 0) * 397;
        }
    }
}
