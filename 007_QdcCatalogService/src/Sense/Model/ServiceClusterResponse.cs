/*
 * JSON shape of a service cluster referenced from a service node: Guid id, name, and privileges
 * read as one string rather than a list.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class ServiceClusterResponse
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


        [Newtonsoft.Json.JsonProperty("privileges")]
        public string Privileges
        {
            get; set;
        }

    }
}
