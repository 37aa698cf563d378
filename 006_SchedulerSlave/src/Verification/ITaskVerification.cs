/*
 * Holds node and engine settings and answers, for a task id, whether the task can execute.
 */
using System;
using Scheduler.Domain.Model;

namespace Scheduler.Slave.Verification
{
    public interface ITaskVerification
    {
        void UpdateNodeConfiguration(Guid? localNodeId, String localHostName);
        void UpdateEngineConfiguration(Uri engineUri, bool? engineEnabled);
        TaskVerificationResponse CanExecuteTask(Guid taskId);
    }
}
