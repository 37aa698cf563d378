/*
 * Declares POST endpoints that report on a task execution, each keyed in the path by a task Guid
 * and an execution Guid. Completion and failure carry no request body. The message, state-change
 * and archived-log calls read their payload from the body parameter named in BodyParameter.
 */
using System;
using Garvovex.Sense.Common.Communication.REST.Server;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource
{
    public interface IMasterExecutionResource
    {

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/{executionid}/completed", Public = false, ID="59785888-1118-42b7-a9ca-617aa3467fba")]
        void TaskExecutionCompleted(Guid id, Guid executionid);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{id}/{executionid}/failed", Public = false, ID="01e77e23-f370-4a61-b440-dbf56888da50")]
        void TaskExecutionFailed(Guid id, Guid executionid);

        [RESTMethod(Method = HTTPMethod.POST,  URITemplate = "/{id}/{executionid}/message", BodyParameter = "message", Public = false, ID="ed18b9c2-0773-46af-9655-11bcf452934b")]
        void TaskExecutionMessage(string message, Guid id, Guid executionid);

        /// <summary>
        /// The route names the task Guid taskid, not id as the routes above do. The new state
        /// arrives as an integer query value, separate from the message text carried in the body.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{taskid}/{executionid}/statuschange?newstate={newstate}", BodyParameter = "message", Public = false, ID="9abcc3c2-038b-48aa-9ca0-e3081ad3378c")]
        void TaskExecutionStateChange(string message, Guid taskid, Guid executionid, int newstate);

        /// <summary>
        /// The ArchivedScriptLog object comes from the request body under the name
        /// archivedscriptlog, while both Guids come from the path.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{taskid}/{executionid}/scriptlog/archived", BodyParameter = "archivedscriptlog", Public = false, ID="94f8ea35-b1ec-4217-b9c2-f5a2512e43de")]
        void ScriptLogArchived(ArchivedScriptLog archivedscriptlog, Guid taskid, Guid executionid);
    }
}
