/*
 * A serializable cluster record that holds the shared repository fields, a Name and a nested
 * ServiceClusterSettings object, which the constructor always creates. Equality and hashing use
 * only the inherited comparison and Name, so the nested settings never decide whether two clusters
 * are equal.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServiceCluster : AbstractRepositoryObject, IProxyModelObject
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
        [DataMember(Name = "name")] 
        public string Name { get; set; }

        [DataMember(Name = "settings")] 
        public ServiceClusterSettings Settings { get; set; }

        public ServiceCluster()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Name = "";
            // Settings is created here, so a new cluster's settings can be read without a null
            // check.
            Settings = new ServiceClusterSettings();
        }

        public override bool Equals(object obj)
        {
            var other = obj as ServiceCluster;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            // Two null Names count as equal. A null against a non-null Name makes the clusters
            // unequal, as does any ordinal difference such as "A" against "a".
            if (Name != null ? !Name.Equals(other.Name) : other.Name != null) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // A null Name hashes as 0, which keeps the hash consistent with the null-equals-null
            // rule in Equals.
            return base.GetHashCode() ^ (Name != null ? Name.GetHashCode() : 0) * 397;
        }
    }
}
