/*
 * Security rule payload combining the rule text and resource filter with the actions it grants,
 * its context and tags. Unlike most shapes here it has no JsonProperty attributes, so the JSON
 * keys follow the property names as the serializer settings render them; SecurityActions,
 * SecurityRuleContext and TagItem supply the nested shapes.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class SecurityRuleRequest
    {
        public System.Guid Id
        {
            get; set;
        }
        public System.DateTime ModifiedDate
        {
            get; set;
        }
        public string Category
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }
        public string Rule
        {
            get; set;
        }
        public string ResourceFilter
        {
            get; set;
        }
        public SecurityActions Actions
        {
            get; set;
        }
        public string Comment
        {
            get; set;
        }
        public SecurityRuleContext RuleContext
        {
            get; set;
        }
        public List<TagItem> Tags
        {
            get; set;
        }

    }
}
