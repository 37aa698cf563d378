/*
 * Maps the Distribute privilege to its serialized name, with value 1.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Sense.Model
{
    public enum DistributedPrivileges
    {
        [EnumMember(Value = "Distribute")]
        Distribute = 1,
    }
}
