/*
 * JSON shape of a proxy service: its id, modification time, settings and server node
 * configuration. The nested settings type carries its own id and time plus the list of virtual
 * proxies, so each proxy prefix is reached through Settings.VirtualProxies.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class ProxyServiceResponse
    {
        public ProxyServiceResponse() { }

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

        [Newtonsoft.Json.JsonProperty("settings")]
        public ProxyServiceSettings Settings
        {
            get; set;
        }

        /// <summary>
        /// Holds a single service node object, not the list type used for node collections.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("serverNodeConfiguration")]
        public ServiceNodeResponse ServerNodeConfiguration
        {
            get; set;
        }

        public class ProxyServiceSettings
        {
            public ProxyServiceSettings() { }

            [Newtonsoft.Json.JsonProperty("id")]
            public System.Guid Id
            {
                get; set;
            }
            [Newtonsoft.Json.JsonProperty("modifiedDate")]
            public DateTime ModifiedDate
            {
                get; set;
            }

            [Newtonsoft.Json.JsonProperty("virtualProxies")]
            public IList<VirtualProxyResponse> VirtualProxies
            {
                get; set;
            }

        }
    }
}
