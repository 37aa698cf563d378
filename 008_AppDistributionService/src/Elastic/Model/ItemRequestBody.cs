/*
 * Builds the JSON body for registering an app as a resource item from an EngineApp's Attributes.
 * Custom attributes are split off into their own dictionary, and a JSON round trip deep-copies the
 * attributes with Custom cleared. StringToListConverter is a companion reader that turns string
 * values in a dictionary into single-element lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace AppDistributionService.Elastic.Model
{
    public class ItemRequestBody
    {
        private Attributes _resourceAttributes;

        /// <summary>
        /// Every value is read from engineApp.Attributes, so a null Attributes throws a
        /// NullReferenceException on the first line.
        /// </summary>
        public ItemRequestBody(EngineApp engineApp)
        {
            Name = engineApp.Attributes.Name;
            Description = engineApp.Attributes.Description;
            ResourceId = engineApp.Attributes.AppId;
            ResourceType = ResourceType.App;
            ResourceCreatedBySubject = engineApp.Attributes.Owner;
            ResourceCreatedAt = engineApp.Attributes.CreatedDate;
            ResourceUpdatedAt = engineApp.Attributes.ModifiedDate;
            ResourceAttributes = engineApp.Attributes;
            // The dictionary is copied so that later changes to the source's Custom map do not
            // reach this body, and a null Custom becomes an empty map. Because
            // CopyAttributesObject clears Custom on the attributes copy, custom fields appear only
            // once in the JSON, under resourceCustomAttributes.
            ResourceCustomAttributes = new Dictionary<string, object>(engineApp.Attributes.Custom ?? new Dictionary<string, object>());
        }
        
        [JsonProperty("description")]
        public string Description { get; private set; }
        
        [JsonProperty("name")]
        public string Name { get; private set; }
        
        [JsonProperty("resourceId")]
        public string ResourceId { get; private set; }
        
        [JsonProperty("resourceLink")]
        public string ResourceLink { get; private set; }
        
        [JsonProperty("resourceType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ResourceType ResourceType { get; private set; }
        
        [JsonProperty("thumbnailLink")]
        public string ThumbnailLink { get; private set; }
        
        [JsonProperty("resourceCreatedAt")]
        public DateTime ResourceCreatedAt { get; private set; }

        [JsonProperty("resourceUpdatedAt")]
        public DateTime ResourceUpdatedAt { get; private set; }

        [JsonProperty("resourceCreatedBySubject")]
        public string ResourceCreatedBySubject { get; private set; }
        
        [JsonProperty("resourceAttributes")]
        public Attributes ResourceAttributes
        {
            get => _resourceAttributes;
            // Every assignment stores an independent copy, so editing the EngineApp's Attributes
            // afterwards does not change the serialized body.
            private set => _resourceAttributes = CopyAttributesObject(value);
        }
        
        [JsonProperty("resourceCustomAttributes")]
        public Dictionary<string, object> ResourceCustomAttributes { get; private set; }
        
        /// <summary>
        /// Gets a deep copy by serializing to JSON and deserializing into a new Attributes object.
        /// Only members that survive the JSON round trip are kept. A null input deserializes to
        /// null, and setting Custom on it would then throw.
        /// </summary>
        private Attributes CopyAttributesObject(Attributes originalObject)
        {
            // Create a temporary serialization of the attributes
            var serializedObject = JsonConvert.SerializeObject(originalObject);
            
            // Create a copy of our Attributes object
            var copy = JsonConvert.DeserializeObject<Attributes>(serializedObject);
            copy.Custom = null;

            return copy;
        }
    }
    
    /// <summary>
    /// Deserializes a string-keyed dictionary and wraps each plain string value in a one-item
    /// List&lt;string&gt;, for example {"tag":"x","n":1} becomes tag = ["x"] and n = 1. Writing
    /// uses the default serializer unchanged.
    /// </summary>
    public class StringToListConverter: JsonConverter<Dictionary<string, object>>
    {
        public override void WriteJson(JsonWriter writer, Dictionary<string, object> value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override Dictionary<string, object> ReadJson(JsonReader reader, Type objectType, Dictionary<string, object> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var dict = serializer.Deserialize<Dictionary<string, object>>(reader);
            
            // A JSON null deserializes to a null dictionary, which is returned as is.
            if (dict != null)
            {
                // If value is decoded as string, wrap it in a list
                foreach (var kv in dict.Where(kv => kv.Value is string).ToList())
                {
                    // The matching pairs were copied with ToList, so the loop does not enumerate
                    // the same dictionary it writes into.
                    dict[kv.Key] = new List<string>{kv.Value as string};
                }
            }

            return dict;
        }
    }
}
