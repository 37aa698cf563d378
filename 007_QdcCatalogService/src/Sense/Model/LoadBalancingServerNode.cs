/*
 * Refers to one load-balancing server node by its Guid, serialized under the key id.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class LoadBalancingServerNode
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public System.Guid Id
        {
            get; set;
        }

    }
}
