using Garvovex.Sense.ExtendedFramework;
using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// The load balancing result contains a list of valid engines and a result code.
    /// </summary>
    [DataContract]
    public class LoadBalancingNodesResult
    {
       /// <summary>
        /// The app id of the app for which the valid engines were requested.
        /// </summary>
        [DataMember(Name = "appID", IsRequired = true)]
        public Guid AppID { get; set; }

        /// <summary>
        /// Will be filled with one or more valid engine hostnames on OK result code, otherwise empty. 
        /// </summary>
        [DataMember(Name = "hosts", IsRequired = true)]
        public string[] Hosts { get; set; }

        /// <summary>
        /// Will be filled with a valid enum value based on the result of the LoadBalancingNode request. 
        /// </summary>
        [DataMember(Name = "loadBalancingResultCode", IsRequired = true)]
        public LoadBalancingResultCode LoadBalancingResultCode { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LoadBalancingNodesResult()
        {
            // Hosts starts as an empty array rather than null, matching the documented "otherwise
            // empty" case. Callers can iterate it or read Length without a null check. The result
            // code keeps its enum default.
            Hosts = new string[0];
        }
    }
}
