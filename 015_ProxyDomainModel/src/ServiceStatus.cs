/*
 * A serializable status snapshot that links a ServerNodeConfiguration with a service type, a
 * service state and a Timestamp. Equality and hashing use the inherited comparison plus
 * ServiceType, ServiceState and Timestamp. The linked ServerNodeConfiguration is never compared or
 * hashed, and the constructor leaves it null. ServiceType and ServiceState keep their enum zero
 * values until they are set.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServiceStatus : AbstractRepositoryObject, IProxyModelObject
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

        [DataMember(Name = "serverNodeConfiguration")] 
        public ServerNodeConfiguration ServerNodeConfiguration { get; set; }

        [DataMember(Name = "serviceType")] 
        public ServiceTypeEnum ServiceType { get; set; }

        [DataMember(Name = "serviceState")] 
        public ServiceStateEnum ServiceState { get; set; }

        [DataMember(Name = "timestamp")] 
        public DateTime Timestamp { get; set; }

        public ServiceStatus()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // Timestamp starts at DateTimeUtilities.SQLMinValue, the same starting value as
            // CreatedDate and ModifiedDate.
            Timestamp = DateTimeUtilities.SQLMinValue;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ServiceStatus;
            if (other == null) return false;
            if (!Equals((AbstractRepositoryObject) other)) return false;
			
            if (!ServiceType.Equals(other.ServiceType)) return false;
            if (!ServiceState.Equals(other.ServiceState)) return false;
            // DateTime.Equals compares ticks only and ignores Kind, so a UTC value and a local
            // value with the same ticks count as equal.
            if (!Timestamp.Equals(other.Timestamp)) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // The three terms share the multiplier 397 and are combined with XOR. Two snapshots
            // that differ only in Timestamp therefore usually hash differently, while their enum
            // terms contribute identically.
            return base.GetHashCode() ^ ServiceType.GetHashCode() * 397 ^ ServiceState.GetHashCode() * 397 ^ Timestamp.GetHashCode() * 397;
        }
    }
}
