/*
 * REST resource with two GET methods: connection statuses without a URI template, and current load
 * for monitoring under "/currentload".
 */
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Master.Resources
{
    public interface ISlaveManagerResource
    {
        [RESTMethod(Method = HTTPMethod.GET, ID = "d372dfb4-f9d5-46e7-96cb-a7ab1233df44")]
        List<ConnectionStatus> GetStatus();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/currentload", ID = "ae82ac87-a0ec-482a-8585-9a800e90ef76")]
        List<CurrentLoad> GetCurrentLoadForMonitoring();
    }
}
