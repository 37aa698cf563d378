using Garvovex.Sense.ExtendedFramework;
using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Listing an appropriate engine regarding the prospective load of using it as the source for an application object.
    /// </summary>
    [DataContract]
    public class LoadBalancingRequest
    {
        /// <summary>
        /// The proxy that is running this load balancing request. Will eventually be filled in maybe without the requestor explicitly setting it.
        /// </summary>
        [DataMember(Name = "proxyID")]
        public Guid ProxyID { get; set; }

        /// <summary>
        /// Prefix in the virtual proxy that is running this load balancing request. Will eventually be filled in maybe without the requestor explicitly setting it.
        /// </summary>
        [DataMember(Name = "proxyPrefix")]
        public string ProxyPrefix { get; set; }

        /// <summary>
        /// The app id of an application object for which to have it's content loaded.
        /// </summary>
        [DataMember(Name = "appID", IsRequired = true)]
        public System.Guid AppID { get; set; }

        /// <summary>
        /// The intended purpose of the application object to be loaded.
        /// </summary>
        [DataMember(Name = "loadBalancingPurpose", IsRequired = true)]
        public LoadBalancingPurposeEnum LoadBalancingPurpose { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LoadBalancingRequest()
        {
            // ProxyID and ProxyPrefix are not marked required, so a request may arrive without
            // them. ProxyPrefix then stays empty rather than null.
            ProxyPrefix = "";
            // When no purpose is given, the request is treated as Production.
            LoadBalancingPurpose = LoadBalancingPurposeEnum.Production;
        }
    }
}
