/*
 * A serializable heartbeat record that links a ServerNodeConfiguration with a timestamp, built on
 * AbstractRepositoryObject. Equals and GetHashCode combine the base comparison with Timestamp
 * only, and never compare the linked configuration.
 */
using System;
using Garvovex.Sense.ExtendedFramework;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework.Attributes;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class ServerNodeHeartbeat : AbstractRepositoryObject, IProxyModelObject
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

        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        [DataMember(Name = "serverNodeConfiguration")]
        public ServerNodeConfiguration ServerNodeConfiguration { get; set; }

        [DataMember(Name = "timestamp")]
        public DateTime Timestamp { get; set; }

        public ServerNodeHeartbeat()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            // Timestamp starts at the same minimum value as the audit dates, not at
            // default(DateTime).
            Timestamp = DateTimeUtilities.SQLMinValue;
        }

        public override bool Equals(object obj)
        {
            var result = obj as ServerNodeHeartbeat;
            // DateTime equality compares ticks only, not Kind, so a UTC value and a local value
            // with the same ticks count as equal here.
            return 
                result != null && 
                base.Equals((AbstractRepositoryObject)result) &&
                Timestamp.Equals(result.Timestamp);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ Timestamp.GetHashCode() * 397;
        }
    }
}
