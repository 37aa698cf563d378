/*
 * A serializable database user name and password pair that also carries the shared repository
 * fields. After the inherited comparison, both strings take part in Equals and GetHashCode. Each
 * is compared ordinally, and two nulls count as equal to each other.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServiceClusterSettingsDbCredentials : AbstractRepositoryObject, IProxyModelObject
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
        [DataMember(Name = "userName")] 
        public string UserName { get; set; }

        [InCondensedAttribute]
        [DataMember(Name = "password")] 
        public string Password { get; set; }

        public ServiceClusterSettingsDbCredentials()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // Only UserName gets an empty-string default. Password stays null until it is
            // assigned, and the null-aware checks below allow for that.
            UserName = "";
        }

        public override bool Equals(object obj)
        {
            var other = obj as ServiceClusterSettingsDbCredentials;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            if (UserName != null ? !UserName.Equals(other.UserName) : other.UserName != null) return false;
            // Null equals only null here, so a Password of "" and a null Password make the objects
            // unequal.
            if (Password != null ? !Password.Equals(other.Password) : other.Password != null) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Both strings use the multiplier 397, so swapping the UserName and Password values
            // gives the same hash even though Equals then returns false. A null string contributes
            // 0.
            return base.GetHashCode() ^ (UserName != null ? UserName.GetHashCode() : 0) * 397 ^ (Password != null ? Password.GetHashCode() : 0) * 397;
        }
    }
}
