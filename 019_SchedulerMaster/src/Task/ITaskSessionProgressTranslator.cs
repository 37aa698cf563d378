/*
 * Contract mapping an optional task execution status to a session progress level.
 */
namespace Scheduler.Master.Task
{
    using Scheduler.Domain.Model;

    public interface ITaskSessionProgressTranslator
    {
        TaskSessionProgress Translate(TaskExecutionStatus? status);
    }
}
