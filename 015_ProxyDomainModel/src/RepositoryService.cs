/*
 * RepositoryService is a data-contract model for a repository service entry. It holds custom
 * properties, a server node configuration, a settings object and tags, on top of the audit members
 * it overrides from AbstractRepositoryObject. Its equality and hashing use only the base
 * implementation.
 */
using Garvovex.Sense.ExtendedFramework.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    [DataContract]
    public class RepositoryService : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "serverNodeConfiguration")]
        public ServerNodeConfiguration ServerNodeConfiguration { get; set; }

        [DataMember(Name = "settings")]
        public RepositoryServiceSettings Settings { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        /// <summary>
        /// Settings starts as a new RepositoryServiceSettings with that class's own defaults.
        /// ServerNodeConfiguration is not set, so it stays null.
        /// </summary>
        public RepositoryService()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            Settings = new RepositoryServiceSettings();
            Tags = new List<Tag>();
        }
        
        /// <summary>
        /// Only base.Equals decides the result here. Instances with different settings, tags or
        /// custom properties compare equal whenever the base comparison holds.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RepositoryService;
            if (other == null) return false;
            return base.Equals(other);
        }

        /// <summary>
        /// The hash matches Equals by using only the base hash.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
