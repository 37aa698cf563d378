/*
 * Request body defining a virtual proxy, with each property bound to a camel-case key by
 * JsonProperty. It nests load-balancing node references, each carrying only a Guid, and TagItem
 * entries, while the session, authentication and JWT settings are plain strings and ints.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;

    public class VirtualProxyRequest
    {
        [Newtonsoft.Json.JsonProperty("schemaPath")]
        public string SchemaPath
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("prefix")]
        public string Prefix
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("description")]
        public string Description
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("sessionCookieHeaderName")]
        public string SessionCookieHeaderName
        {
            get; set;
        }


        /// <summary>
        /// SessionInactivityTimeout and AuthenticationMethod are plain ints, so values never set
        /// are serialized as 0 rather than left out of the body.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sessionInactivityTimeout")]
        public int SessionInactivityTimeout
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("authenticationMethod")]
        public int AuthenticationMethod
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("jwtAttributeUserId")]
        public string JwtAttributeUserId
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("jwtAttributeUserDirectory")]
        public string JwtAttributeUserDirectory
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("jwtPublicKeyCertificate")]
        public string JwtPublicKeyCertificate
        {
            get; set;
        }


        /// <summary>
        /// Each node is referenced only by its Guid, so only an id key is sent per node.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("loadBalancingServerNodes")]
        public List<LoadBalancingServerNode> LoadBalancingServerNodes
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("tags")]
        public List<TagItem> Tags
        {
            get; set;
        }

    }
}
