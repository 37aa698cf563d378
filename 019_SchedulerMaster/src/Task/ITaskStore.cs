namespace Scheduler.Master.Task
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using Scheduler.Domain.Model;
    using Scheduler.Master.Info;

    /// <summary>
    /// Provides access to the scheduler task store.
    /// </summary>
    public interface ITaskStore
    {
        /// <summary>
        /// Gets all tasks from the repository.
        /// </summary>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> with collection of all <see cref="Domain.Model.Task"/>.</returns>
        Task<List<Domain.Model.Task>> LoadAllTasks();

        /// <summary>
        /// Loads a task with the given id.
        /// </summary>
        /// <param name="id">The task id.</param>
        /// <returns>A <see cref="Task{T}"/> with requested task.</returns>
        Task<Domain.Model.ITask> LoadTask(Guid id);

        /// <summary>
        /// Loads the execution information for a task; the type selects which kind of TaskInfo is
        /// loaded, and the result can be written back with UpdateTaskOperational.
        /// </summary>
        Task<TaskInfo> LoadTaskInfo(Guid id, TaskTypeEnum type);

        /// <summary>
        /// Loads a <see cref="Domain.Model.ExecutionResult"/> with given Task <paramref name="id"/>.
        /// </summary>
        /// <param name="id">The task <paramref name="id"/>.</param>
        /// <returns>A <see cref="Task{ExecutionResult}"/> representing the select operation.</returns>
        Task<ExecutionResult> LoadExecutionResult(Guid id);

        /// <summary>
        /// Creates and stores a <see cref="ExecutionResult"/>.
        /// </summary>
        /// <param name="executionResult">The execution result to store.</param>
        /// <returns>A <see cref="Task{ExecutionResult}"/> with stored execution result.</returns>
        Task<ExecutionResult> StoreExecutionResult(ExecutionResult executionResult);

        /// <summary>
        /// Stores a <see cref="ExecutionResultDetail"/>.
        /// </summary>
        /// <param name="detail">The execution result detail.</param>
        /// <returns>The stored entity.</returns>
        Task<ExecutionResultDetail> StoreExecutionResultDetail(ExecutionResultDetail detail);
        
        /// <summary>
        /// Updates the execution result.
        /// </summary>
        /// <param name="executionResult">The execution result.</param>
        /// <returns>The task</returns>
        System.Threading.Tasks.Task UpdateExecutionResult(ExecutionResult executionResult);

        /// <summary>
        /// Deletes execution results for a task
        /// </summary>
        /// <param name="executionResult">The execution result that should be deleted</param>
        System.Threading.Tasks.Task DeleteExecutionResult(ExecutionResult executionResult);      

        /// <summary>
        /// Loads every stored execution session, unlike LoadExecutionSessionForTask, which returns
        /// the session for a single task or null when none exists.
        /// </summary>
        Task<List<ExecutionSession>> LoadAllExecutionSessions();

        /// <summary>
        /// Tries to get the execution session specified by task id.
        /// </summary>
        /// <param name="taskId">Task id to load session for.</param>
        /// <returns>An execution session or null if no session with given task existed</returns>
        Task<ExecutionSession> LoadExecutionSessionForTask(Guid taskId);

        /// <summary>
        /// Stores a new execution session.
        /// </summary>
        /// <param name="executionSession">The object that should be stored as a session</param>
        /// <returns>The stored session</returns>
        Task<ExecutionSession> StoreExecutionSession(ExecutionSession executionSession);

        /// <summary>
        /// Updates an existing execution session.
        /// </summary>
        /// <param name="executionSession">The session object with updated fields</param>
        System.Threading.Tasks.Task UpdateExecutionSession(ExecutionSession executionSession);

        /// <summary>
        /// Method to delete an existing execution session.
        /// </summary>
        /// <param name="executionSession">The session that should be deleted</param>
        System.Threading.Tasks.Task DeleteExecutionSession(ExecutionSession executionSession);

        /// <summary>
        /// Updates stores execution information for specific task.
        /// </summary>
        /// <param name="taskInfo">Data object containing execution information type.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> representing the update operation result.</returns>
        System.Threading.Tasks.Task UpdateTaskOperational(TaskInfo taskInfo);

        /// <summary>
        /// Tries to get the next execution time for task with specified id.
        /// </summary>
        /// <param name="task">Task instance to load execution for.</param>
        /// <returns>A <see cref="Task{T}"/> representing the operation of loading next execution time</returns>
        Task<DateTime> LoadNextTaskExecutionTime(Domain.Model.ITask task);

        /// <summary>
        /// Loads the physical path to a file reference.
        /// </summary>
        /// <param name="fileReferenceId">The id of the file reference</param>
        /// <returns>The path to the file reference</returns>
        Task<string> LoadFileReferencePath(Guid fileReferenceId);
    }
}
