using Garvovex.Sense.ExtendedFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Result from the listing of an appropriate engine regarding the prospective load of using it as the source for an application object.
    /// </summary>
    [DataContract]
    public class LoadBalancingResultExtended
    {
               /// <summary>
        /// The app id of the app for which the list of valid engines was requested.
        /// </summary>
        [DataMember(Name = "appID", IsRequired = true)]
        public Guid AppID { get; set; }

        /// <summary>
        /// Will be filled with information about one or more valid engines on OK result code, otherwise empty. 
        /// </summary>
        [DataMember(Name = "nodes", IsRequired = true)]
        public List<LoadBalancingNode> Nodes { get; set; }

        /// <summary>
        /// Will be filled with a valid enum value based on the result of the LoadBalancingNode request. 
        /// </summary>
        [DataMember(Name = "loadBalancingResultCode", IsRequired = true)]
        public LoadBalancingResultCode LoadBalancingResultCode { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public LoadBalancingResultExtended()
        {
            // Nodes starts as an empty list, so a result without engines can be enumerated or
            // added to directly. The result code and AppID keep their defaults.
            Nodes = new List<LoadBalancingNode>();
        }
    }
}
