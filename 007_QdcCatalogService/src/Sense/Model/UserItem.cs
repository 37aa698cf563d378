/*
 * User record with identity, directory, display name, roles, status flags and tags. It has no
 * JsonProperty attributes, so key names depend on the serializer's naming settings, and Inactive
 * and Blacklisted read as false when absent.
 */
namespace QdcCatalogService.Sense.Model
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using Microsoft.Extensions.Primitives;
    using System;

    public class UserItem
    {
        public System.Guid Id
        {
            get; set;
        }
        public System.DateTime ModifiedDate
        {
            get; set;
        }
        public string UserId
        {
            get; set;
        }
        public string UserDirectory
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }
        public List<string> Roles
        {
            get; set;
        }
        public bool Inactive
        {
            get; set;
        }
        public bool Blacklisted
        {
            get; set;
        }
        public List<TagItem> Tags
        {
            get; set;
        }

    }
}
