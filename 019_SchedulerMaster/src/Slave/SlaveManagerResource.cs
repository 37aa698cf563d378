/*
 * Exposes the connection status and the current load of every slave the manager holds, one list
 * entry per slave, in the order GetAll returns them.
 */
using System.Collections.Generic;
using System.Linq;

using Scheduler.Domain.Model;
using Scheduler.Master.Resources;

namespace Scheduler.Master.Slave
{
    public class SlaveManagerResource : ISlaveManagerResource
    {
        private readonly ISlaveManager _slaveManager;

        public SlaveManagerResource(ISlaveManager slaveManager)
        {
            _slaveManager = slaveManager;
        }

        public List<ConnectionStatus> GetStatus()
        {
            return _slaveManager.GetAll().Select(x => x.GetStatus()).ToList();
        }

        public List<CurrentLoad> GetCurrentLoadForMonitoring()
        {
            // In counter mode, each GetCurrentLoad call also writes an Info log line for its
            // slave.
            return _slaveManager.GetAll().Select(x => x.GetCurrentLoad()).ToList();
        }
    }
}
