/*
 * Each Alive call raises the static SlaveAlive event with a null sender, so subscribers hear from
 * every instance. With no subscribers, nothing happens.
 */
using System;

namespace Scheduler.Core.Resource.Master
{
    public class SlaveResource : ISlaveResource
    {
        public void Alive(int load, Guid id)
        {
            OnSlaveAlive(id, load);
        }

        public static event EventHandler<SlaveAliveEventArgs> SlaveAlive;

        private static void OnSlaveAlive(Guid slaveId, int load)
        {
            SlaveAlive?.Invoke(null, new SlaveAliveEventArgs(slaveId, load)); 
        }
    }
}
