/*
 * JSON shape of one data connection, bound through Newtonsoft attributes to the keys id, name,
 * connectionstring and type; renaming a property is fine but the attribute keys must match the
 * incoming JSON.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class DataConnectionResponseItem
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


        [Newtonsoft.Json.JsonProperty("connectionstring")]
        public string ConnectionString
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("type")]
        public string Type
        {
            get; set;
        }

    }
}
