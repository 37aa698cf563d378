/*
 * Maps a privilege to its serialized name; Unknown, with value 0, is the default.
 */
using System.Runtime.Serialization;

namespace QdcCatalogService.Sense.Model.RuleBasedQvdRegistry
{
    public enum DistributedPrivileges
    {
        [EnumMember(Value = "")]
        Unknown,

        [EnumMember(Value = "Distribute")]
        Distribute = 1,
    }
}
