using Garvovex.Sense.Common.Communication.REST.Client;

namespace Scheduler.Communication.Util
{
    /// <summary>
    /// A REST client whose calls are timed in the health collector; see SchedulerRestClient.
    /// </summary>
    public interface ISchedulerRestClient : IBaseRESTClient
    {
    }
}
