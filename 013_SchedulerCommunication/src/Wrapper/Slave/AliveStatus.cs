/*
 * A mutable record of a node's alive flag, load, node ID and timestamp.
 */
using System;

namespace Scheduler.Communication.Wrapper.Slave
{
    public class AliveStatus
    {
        public bool IsAlive { get; set; }
        public int Load { get; set; }
        public Guid NodeId { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The parameter order (isAlive, timestamp, nodeId, load) differs from the property order,
        /// so pass arguments by name.
        /// </summary>
        public AliveStatus(bool isAlive, DateTime timestamp, Guid nodeId, int load)
        {
            IsAlive = isAlive;
            Timestamp = timestamp;
            NodeId = nodeId;
            Load = load;
        }
    }
}
