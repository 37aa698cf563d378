/*
 * Task types with explicit values: Reload 0, ExternalProgram 1, UserSync 2.
 */
namespace Scheduler.Domain.Model
{
    public enum TaskTypeEnum
    {
        Reload = 0,
        ExternalProgram = 1,
        UserSync = 2
    }
}
