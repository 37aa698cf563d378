/*
 * Response element giving one resource's id as a string and the privileges granted on it, using
 * the same DistributedPrivileges type as the request.
 */
namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry.Response
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    public class DistributedResource
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id
        {
            get; set;
        }



        [Newtonsoft.Json.JsonProperty("privileges")]
        public List<DistributedPrivileges> Privileges
        {
            get; set;
        }

    }
}
