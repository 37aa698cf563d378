using Garvovex.Sense.ExtendedFramework;
using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// LoadBalancingNode.
    /// </summary>
    [DataContract]
    public class LoadBalancingNode
    {
        /// <summary>
        /// Engine Node ID (GUID).
        /// </summary>
        [DataMember(Name = "nodeId", IsRequired = true)]
        public Guid NodeId { get; set; }

        /// <summary>
        /// Engine hostname.
        /// </summary>
        [DataMember(Name = "hostName", IsRequired = true)]
        public string HostName { get; set; }

        /// <summary>
        /// Engine port number.
        /// </summary>
        [DataMember(Name = "enginePort", IsRequired = true)]
        public int EnginePort { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LoadBalancingNode()
        {
            // Only HostName gets a default. NodeId stays the empty Guid and EnginePort stays 0
            // until a value is assigned.
            HostName = "";
        }
    }
}
