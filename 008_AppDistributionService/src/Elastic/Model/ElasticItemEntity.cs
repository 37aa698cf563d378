/*
 * Data contract for an item entry that points to a resource. Id and ResourceType are marked
 * required, and ResourceId is optional.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Elastic.Model
{
    [DataContract]
    public class ElasticItemEntity
    {
        [DataMember(Name = "Id", IsRequired = true)]
        public string Id { get; set; }

        [DataMember(Name = "resourceId" ,IsRequired = false)]
        public string ResourceId { get; set; }
        
        [DataMember(Name = "resourceType" ,IsRequired = true)]
        public string ResourceType { get; set; }
    }
}
