/*
 * Exposes execution control as a resource by forwarding each call to the execution manager. The
 * caller's user string is wrapped in a UserInfo before start and stop, and the manager's ID
 * sequences are copied into lists before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Scheduler.Core.Resource;
using Scheduler.Slave.Execution;
using Scheduler.Domain.Model;

namespace Scheduler.Slave.Resources
{
    internal class SlaveExecutionResource : ISlaveExecutionResource
    {
        private readonly IExecutionManager _executionManager;

        public SlaveExecutionResource(IExecutionManager executionManager)
        {
            _executionManager = executionManager;
        }

        /// <inheritdoc />
        public void StartTask(Guid id, Guid executionid, string userinfo)
        {
            _executionManager.Start(id, executionid, new UserInfo(userinfo));
        }

        /// <inheritdoc />
        public void StopTask(Guid id, Guid executionid, string userinfo)
        {
            _executionManager.Stop(id, executionid, new UserInfo(userinfo));
        }

        /// <inheritdoc />
        public List<Guid> ExecutingTasks()
        {
            // ToList takes a snapshot at the moment of the call, so callers get a fixed list
            // rather than a sequence that is enumerated later.
            return _executionManager.ExecutingTasks().ToList();
        }

        /// <inheritdoc />
        public List<Guid> ActiveExecutions()
        {
            return _executionManager.ActiveExecutions().ToList();
        }
    }
}
