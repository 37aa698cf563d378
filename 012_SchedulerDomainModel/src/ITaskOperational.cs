/*
 * Contract for a task's operational record: identity and audit fields, plus the last execution
 * result and the time of the next execution.
 */
using Scheduler.Domain.Model.Interfaces.Common;
using System;

namespace Scheduler.Domain.Model
{
    public interface ITaskOperational : IModelObject
    {
        Guid ID { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
        ExecutionResult LastExecutionResult { get; set; }
        DateTime NextExecution { get; set; }
    }
}
