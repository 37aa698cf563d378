/*
 * A tag with a Guid id, a name and a modification time; with no JsonProperty attributes, its JSON
 * keys follow the property names.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class TagItem
    {
        public System.Guid Id
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }
        public System.DateTime ModifiedDate
        {
            get; set;
        }

    }
}
