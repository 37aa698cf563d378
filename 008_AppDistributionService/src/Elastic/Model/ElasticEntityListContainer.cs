using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AppDistributionService.Elastic.Model
{
    /// <summary>
    /// One page of a list answer: the entities and, in links.next.href, the address of the next
    /// page (none on the last page).
    /// </summary>
    [DataContract]
    public class ElasticEntityListContainer<T>
    {
        [DataMember(Name = "data", IsRequired = false, EmitDefaultValue = false)]
        public List<T> Data { get; set; } = new List<T>();

        [DataMember(Name = "links", IsRequired = false, EmitDefaultValue = false)]
        public Links Links { get; set; }

        public string NextUrl => Links?.Next != null && Links.Next.TryGetValue("href", out var href) ? href : null;
    }
}
