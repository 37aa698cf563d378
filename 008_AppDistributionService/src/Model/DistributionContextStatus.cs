/*
 * Workflow context states: Active, Success, Failed, Deleting and Duplicate. Each EnumMember value
 * spells the member name exactly.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Model
{
    /// <summary>
    /// Status for a workflow context
    /// </summary>
    public enum DistributionContextStatus
    {
        [EnumMember(Value = "Active")]
        Active,
        [EnumMember(Value = "Success")]
        Success,
        [EnumMember(Value = "Failed")]
        Failed,
        [EnumMember(Value = "Deleting")]
        Deleting,
        [EnumMember(Value = "Duplicate")]
        Duplicate
    }
}
