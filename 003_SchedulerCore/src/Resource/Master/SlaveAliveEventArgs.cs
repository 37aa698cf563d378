/*
 * Carries one slave's alive report. SlaveId is set only by the constructor, and Load stays
 * writable.
 */
using System;

namespace Scheduler.Core.Resource.Master
{
    public class SlaveAliveEventArgs : EventArgs
    {
        public Guid SlaveId { get; private set; }
        public int Load { get; set; }

        public SlaveAliveEventArgs(Guid slaveId, int load)
        {
            SlaveId = slaveId;
            Load = load;
        }
    }
}
