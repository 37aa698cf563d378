/*
 * Setting value types with implicit values: String 0, Int 1, Bool 2, LargeString 3.
 */
namespace Scheduler.Domain.Model
{
    public enum UserDirectorySettingTypeEnum
    {
        String,
        Int,
        Bool,
        LargeString
    }
}
