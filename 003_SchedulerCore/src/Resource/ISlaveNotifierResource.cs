/*
 * Declares the same /notified POST shape as IMasterNotifierResource, reading a changeInfos list of
 * ExternalChangeInfo from the request body.
 */
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface ISlaveNotifierResource
    {
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/notified", BodyParameter = "changeInfos", Public = false, ID="d92d5118-d414-43b5-b614-137a585c35bb")]
        void GetNotification(List<ExternalChangeInfo> changeInfos);

    }
}
