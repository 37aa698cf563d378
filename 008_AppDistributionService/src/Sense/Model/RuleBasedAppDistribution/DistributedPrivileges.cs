/*
 * Distribution privilege names for rule-based distribution; Unknown is the zero default value.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Sense.Model.RuleBasedAppDistribution
{
    public enum DistributedPrivileges
    {
        [EnumMember(Value = "")]
        Unknown,

        [EnumMember(Value = "Distribute")]
        Distribute = 1,
    }
}
