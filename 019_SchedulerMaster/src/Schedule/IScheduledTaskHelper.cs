/*
 * Contract for reacting to changed task schedules and starting a scheduled task for a user.
 */
namespace Scheduler.Master.Schedule
{
    using System.Threading.Tasks;

    using Scheduler.Domain.Model;

    public interface IScheduledTaskHelper
    {
        void TaskScheduleUpdated(SchemaEvent schemaEvent);

        Task<bool> StartTask(SchemaEvent schemaEvent, IUserInfo user);
    }
}
