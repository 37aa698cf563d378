/*
 * Request data for the balancer: an app name and its candidate engine URIs, both required in the
 * serialized data contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LoadBalancingLogic
{
    [DataContract()]
    public class LoadBalancingData
    {
        [DataMember(Order = 1, IsRequired = true)]
        public string AppName { get; set; }

        [DataMember(Order = 2, IsRequired = true)]
        public IList<Uri> GarvovexSenseEngines { get; set; }
    }
}
