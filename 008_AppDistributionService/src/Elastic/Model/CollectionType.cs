/*
 * Collection kinds, serialized as lower-case "public", "private" and "favorite" through their
 * EnumMember values.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Elastic.Model
{
    [DataContract]
    public enum CollectionType
    {
        [EnumMember(Value = "public")]
        Public,
        [EnumMember(Value = "private")]
        Private,
        [EnumMember(Value = "favorite")]
        Favorite
    }
}
