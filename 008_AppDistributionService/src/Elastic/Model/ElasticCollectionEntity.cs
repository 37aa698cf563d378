/*
 * Data contract for a collection record that Newtonsoft.Json reads and writes using the DataMember
 * names as JSON keys. Members marked EmitDefaultValue = false are left out of the output when
 * null.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AppDistributionService.Elastic.Model
{
    [DataContract]
    public class ElasticCollectionEntity
    {
        /// <summary>
        /// The wire key here is "Id" with a capital letter, unlike the camel-case keys of the other
        /// members.
        /// </summary>
        [DataMember(Name = "Id", IsRequired = false, EmitDefaultValue = false)]
        public string Id { get; set; }
        
        [DataMember(Name = "createdAt", IsRequired = false, EmitDefaultValue = false)]
        public string CreatedAt { get; set; }
        
        [DataMember(Name = "creatorId", IsRequired = false, EmitDefaultValue = false)]
        public string CreatorId { get; set; }
        
        /// <summary>
        /// Description and Name keep the default EmitDefaultValue, so they are written as null
        /// rather than omitted.
        /// </summary>
        [DataMember(Name = "description", IsRequired = false)]
        public string Description { get; set; }
        
        [DataMember(Name = "name", IsRequired = false)]
        public string Name { get; set; }
        
        [DataMember(Name = "tenantId", IsRequired = false, EmitDefaultValue = false)]
        public string TenantId { get; set; }
        
        /// <summary>
        /// StringEnumConverter writes the enum member name instead of its numeric value.
        /// </summary>
        [DataMember(Name = "type", IsRequired = false)]
        [JsonConverter(typeof(StringEnumConverter))]
        public CollectionType Type { get; set; }
    }
}
