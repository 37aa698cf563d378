/*
 * Static content data types: File, Directory, Zip and ClientRoute, valued zero to three.
 */
namespace Scheduler.Domain.Model
{
    public enum StaticContentDataTypeEnum
    {
        File = 0,
        Directory = 1,
        Zip = 2,
        ClientRoute = 3
    }
}
