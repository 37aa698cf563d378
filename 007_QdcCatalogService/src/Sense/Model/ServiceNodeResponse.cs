/*
 * JSON shape of a service node with its id, name, host, central flag and owning cluster.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class ServiceNodeResponse
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public System.Guid Id
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("name")]
        public string Name
        {
            get; set;
        }


        /// <summary>
        /// Bound to the JSON key hostName, so despite its name this property holds the node's host
        /// name, not a connection string.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("hostName")]
        public string ConnectionString
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("isCentral")]
        public bool IsCentral
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("serviceCluster")]
        public ServiceClusterResponse ServiceCluster
        {
            get; set;
        }

    }
}
