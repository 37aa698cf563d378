/*
 * Declares one POST at /notified that takes a list of ExternalChangeInfo items from the request
 * body parameter named changeInfos.
 */
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface IMasterNotifierResource
    {
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/notified", BodyParameter = "changeInfos",Public = false, ID="b8298679-0f6c-422b-b156-8cd0f79b2e9c")]
        void GetNotification(List<ExternalChangeInfo> changeInfos);

    }
}
