/*
 * Answers alive requests on both master and slave routes with a fixed message and the current
 * SystemTime.Now timestamp. It keeps no state between calls.
 */
using Garvovex.Sense.Common;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Util;


namespace Scheduler.Core.Resource.Common
{
    public class AliveResource : IMasterAliveResource, ISlaveAliveResource
    {
        public AliveMessage Get()
        {
            AliveMessage aliveMessage = new AliveMessage
            {
                Message = "Shatner Rules!", //easteregg for slowpoke communication process leader
                Timestamp = SystemTime.Now
            };

            return aliveMessage;
        }
    }
}
