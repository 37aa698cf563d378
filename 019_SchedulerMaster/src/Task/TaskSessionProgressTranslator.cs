/*
 * Maps an execution status to session progress and keeps aborts separate: FinishedSuccess becomes
 * Success, Aborted becomes Aborted, and null or any other status becomes Failure.
 */
using Scheduler.Domain.Model;

namespace Scheduler.Master.Task
{
    public class TaskSessionProgressTranslator : ITaskSessionProgressTranslator
    {
        public TaskSessionProgress Translate(TaskExecutionStatus? status)
        {
            // A missing status is handled before the switch, because reading status.Value on null
            // would throw.
            if (!status.HasValue)
            {
                return TaskSessionProgress.Failure;
            }

            switch (status.Value)
            {
                case TaskExecutionStatus.FinishedSuccess:
                    return TaskSessionProgress.Success;
                case TaskExecutionStatus.Aborted:
                    return TaskSessionProgress.Aborted;
                default:
                    return TaskSessionProgress.Failure;
            }
        }
    }
}
