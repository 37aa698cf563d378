/*
 * Describes a repository service as a data contract that groups custom properties, a server node
 * configuration, a Settings object and tags. The constructor gives the two lists and Settings
 * fresh empty instances but leaves ServerNodeConfiguration null. Equality and hashing defer wholly
 * to the base object, so none of the grouped members affect whether two instances are equal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;


namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "RepositoryService", FullName = "RepositoryService")]
    public class RepositoryService : AbstractRepositoryObject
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
        /// Each instance gets its own lists and its own RepositoryServiceSettings, which in turn
        /// builds its nested setting objects. Edits to one service's defaults therefore never reach
        /// another's.
        /// </summary>
        public RepositoryService():base()
        {
            this.ID = Guid.Empty;
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.CustomProperties = new List<CustomPropertyValue>();
            this.Settings = new RepositoryServiceSettings();
            this.Tags = new List<Tag>();
        }

        /// <summary>
        /// Anything that is not a RepositoryService is unequal. Beyond that, the result is exactly
        /// base.Equals, which matches GetHashCode returning only the base hash.
        /// </summary>
        public override bool Equals(object obj)
        {
            var p = obj as RepositoryService;
            return p != null && (base.Equals((object)p));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
