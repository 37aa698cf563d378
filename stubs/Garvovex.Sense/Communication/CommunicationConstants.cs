// Stand-in for the maker's shared framework: the services of a site and their service accounts.
namespace Garvovex.Sense.Communication.Communication
{
    /// <summary>The services of a site; the names appear in URLs such as log/rolled/{service}.</summary>
    public enum GarvovexSenseService
    {
        Repository,
        Proxy,
        QPS,
        Scheduler,
        Engine
    }

    public static class CommunicationConstants
    {
        /// <summary>The user id of a service's account in the INTERNAL user directory, e.g. sa_proxy.</summary>
        public static string GetServiceAccountUserId(GarvovexSenseService service)
        {
            return "sa_" + (service == GarvovexSenseService.QPS ? GarvovexSenseService.Proxy : service).ToString().ToLowerInvariant();
        }
    }
}
