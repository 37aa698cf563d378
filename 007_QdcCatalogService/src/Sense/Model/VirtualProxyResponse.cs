/*
 * JSON shape of one virtual proxy as listed in ProxyServiceSettings.VirtualProxies, with its id,
 * modification time, prefix, session cookie header name, default flag and tags.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class VirtualProxyResponse
    {

        [Newtonsoft.Json.JsonProperty("id")]
        public System.Guid Id
        {
            get; set;
        }


        /// <summary>
        /// A non-nullable DateTime, so a missing key leaves DateTime.MinValue.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("modifiedDate")]
        public DateTime ModifiedDate
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("prefix")]
        public string Prefix
        {
            get; set;
        }


        [Newtonsoft.Json.JsonProperty("sessionCookieHeaderName")]
        public string SessionCookieHeaderName
        {
            get; set;
        }


        /// <summary>
        /// A plain bool, so a missing key reads as false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("defaultVirtualProxy")]
        public bool DefaultVirtualProxy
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
