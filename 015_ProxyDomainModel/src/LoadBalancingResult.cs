using Garvovex.Sense.ExtendedFramework;
using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// The load balancing result contains a list of valid engines and a result code.
    /// </summary>
    [DataContract]
    public class LoadBalancingResult
    {
       /// <summary>
        /// The app id of the app for which the lvalid engines was requested.
        /// </summary>
        [DataMember(Name = "appID", IsRequired = true)]
        public Guid AppID { get; set; }

        /// <summary>
        /// Will be filled with one or more valid engine hostnames on OK result code, otherwise empty. 
        /// </summary>
        [DataMember(Name = "validEngines", IsRequired = true)]
        public string[] ValidEngines { get; set; }

        /// <summary>
        /// Will be filled with a valid enum value based on the result of the load balancing request. 
        /// </summary>
        [DataMember(Name = "loadBalancingResultCode", IsRequired = true)]
        public LoadBalancingResultCode LoadBalancingResultCode { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LoadBalancingResult()
        {
            // ValidEngines is an empty array, not null, so an unfilled result reads as "no valid
            // engines". Iterating it or reading Length needs no null check.
            ValidEngines = new string[0];
        }
    }
}
