/*
 * Resource kinds, named "app" and "collection" by their EnumMember values.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Elastic.Model
{
    public enum ResourceType
    {
        [EnumMember(Value = "app")]
        App,
        [EnumMember(Value = "collection")]
        Collection
    }
}
