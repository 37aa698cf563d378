/*
 * Maps an execution status to session progress the older way: only FinishedSuccess becomes
 * Success, and null, Aborted or any other status becomes Failure.
 */
using Scheduler.Domain.Model;

namespace Scheduler.Master.Task
{
    public class LegacyTaskSessionProgressTranslator : ITaskSessionProgressTranslator
    {
        public TaskSessionProgress Translate(TaskExecutionStatus? status)
        {
            if (status != TaskExecutionStatus.FinishedSuccess)
            {
                return TaskSessionProgress.Failure;
            }
            return TaskSessionProgress.Success;
        }
    }
}
