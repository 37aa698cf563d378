/*
 * Declares three GET queries: whether a task can execute, whether a task is executing, and whether
 * a given execution is active.
 */
using System;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface ISlaveVerificationResource
    {
        /// <summary>
        /// Returns a TaskVerificationResponse object rather than the bool that the two checks below
        /// return.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/task/{taskid}/canexecute", Public = false, ID="9dc0c2a5-b0c1-48ac-8c68-2cb67ba6d15a")]
        TaskVerificationResponse CanExecuteTask(Guid taskid);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/task/{taskid}/isexecuting", Public = false, ID="2b767342-4f96-466e-91d7-db016bba995a")]
        bool IsExecutingTask(Guid taskid);

        /// <summary>
        /// Keyed by an execution Guid instead of a task Guid.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/execution/{executionid}/isactive", Public = false, ID="d947b409-0daf-442c-a211-702f602e4d3b")]
        bool ExecutionIsActive(Guid executionid);

    }
}
