/*
 * Declares endpoints that start or stop one execution of a task, with the task and execution Guids
 * in the path and userinfo in the query. Two GET routes each return a list of Guids: one under
 * /executingtasks and one under /activeexecutions.
 */
using System;
using System.Collections.Generic;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface ISlaveExecutionResource
    {
        /// <summary>
        /// Unlike IMasterTaskResource.Start, which returns a Guid, this route takes the execution
        /// Guid from the caller in the path.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/start/{executionid}?userinfo={userinfo}", Public = false, ID="f5b4c516-b6fb-47ef-9808-c1dba89538f3")]
        void StartTask(Guid id, Guid executionid, string userinfo);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/stop/{executionid}?userinfo={userinfo}", Public = false, ID="c921abbd-a666-4278-ad08-03acaaf42523")]
        void StopTask(Guid id, Guid executionid, string userinfo);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/executingtasks", Public = false, ID="7540c2c9-6de6-4b31-8b8c-59883688a447")]
        List<Guid> ExecutingTasks();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/activeexecutions", Public = false, ID="46fdc417-715a-4775-9789-eeb50e98c8c3")]
        List<Guid> ActiveExecutions();

    }
}
