/*
 * Distribution states. Each EnumMember text equals the member name, so Queued serializes as
 * "Queued", and the members keep the default numbers 0 to 4.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Model
{
    /// <summary>
    /// Status for a Distribution
    /// </summary>
    public enum DistributionStatus
    {
        [EnumMember(Value = "Queued")]
        Queued,
        [EnumMember(Value = "InProgress")]
        InProgress,
        [EnumMember(Value = "Success")]
        Success,
        [EnumMember(Value = "Failure")]
        Failure,
        [EnumMember(Value = "Deleting")]
        Deleting
    }
}
