/*
 * Models an engine service as a data-contract record with camelCase wire names, audit fields from
 * its repository base, and lists of custom property values and tags. The constructor fills every
 * field except ServerNodeConfiguration, so that one is null on a new instance. Equality and
 * hashing both rest solely on the base comparison, so the nested settings, lists and node
 * configuration never affect them.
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
    [Resource(Name = "EngineService", FullName = "EngineService")]
    public class EngineService : AbstractRepositoryObject 
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }

        [DataMember(Name = "settings")]
        public EngineServiceSettings Settings { get; set; }

        [DataMember(Name = "serverNodeConfiguration")]
        public ServerNodeConfiguration ServerNodeConfiguration { get; set; }

        [DataMember(Name = "tags")]
        public List<Tag> Tags { get; set; }

        public EngineService()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();
            // Each new engine service builds its own settings instance, so it does not share a
            // settings object with another service.
            Settings = new EngineServiceSettings();
            Tags = new List<Tag>();
        }

        public override bool Equals(object obj)
        {
            // The as cast yields null for a null argument or an object of any other type, which
            // makes Equals return false before the base comparison runs.
            var that = obj as EngineService;
            return that != null && base.Equals(that);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
