/*
 * Sends task-execution events and slave heartbeats to the master over HTTPS. Each method builds a
 * relative URL and posts a body through one shared TaskRestClient.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Communication.REST.Client;
using Scheduler.Communication.Util;
using Scheduler.Monitoring.Health;
using Garvovex.Sense.Communication.Communication;
using Scheduler.Domain.Model;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Wrapper.Master
{
    public class MasterClient : IMasterClient
    {
        private readonly ITaskRestClient _restClient;
        private readonly Guid _slaveId;

        public MasterClient(string hostName, Guid slaveId, IBaseRESTClientFactory baseRESTClientFactory, Func<IBaseRESTClient, string, ISchedulerRestClient> schedulerRestClientProvider)
        {
            _slaveId = slaveId;
            // Every request goes to this host on port 5050 under the "qss" base path.
            var uri = new UriBuilder("https", hostName, 5050, "qss").Uri;
            var restClient = baseRESTClientFactory.Create(uri, GarvovexSenseService.Scheduler);
            // If no provider is given, or the provider returns null, the raw base client is
            // wrapped directly, so calls skip the scheduler client the provider would supply. The
            // provider receives "MasterClient" as its type string.
            _restClient = new TaskRestClient(schedulerRestClientProvider?.Invoke(restClient, "MasterClient") ?? restClient);
        }

        public async Task TaskFailed(Guid taskId, Guid executionId, Exception exception)
        {
            var url = GenerateExecutionBaseUrl(taskId, executionId) + "failed";
            await _restClient.Post(url, exception);
        }

        public async Task TaskMessage(Guid taskId, Guid executionId, string message)
        {
            var url = GenerateExecutionBaseUrl(taskId, executionId) + "message";
            await _restClient.Post(url, message);
        }

        public async Task TaskStateChanged(Guid taskId, Guid executionId, TaskExecutionStatus newState, string message)
        {
            // The enum is sent as its integer value, so a state whose value is 3 is posted to
            // ".../statuschange?newstate=3", with the message as the body.
            var url = GenerateExecutionBaseUrl(taskId, executionId) + $"statuschange?newstate={(int)newState}";
            await _restClient.Post(url, message);
        }

        public async Task ScriptLogArchived(Guid taskId, Guid executionId, ArchivedScriptLog archivedScriptLog)
        {
            var url = GenerateExecutionBaseUrl(taskId, executionId) + "scriptlog/archived";
            await _restClient.Post(url, archivedScriptLog);
        }

        public async Task Alive(int load)
        {
            // The slave ID from the constructor identifies the heartbeat, and the load figure is
            // posted as the body.
            var url = $"slaves/{_slaveId.ToString()}/alive";
            await _restClient.Post(url, load);
        }

        /// <summary>
        /// Invariant culture and the trailing slash let callers append an action directly, giving
        /// "execution/{taskId}/{executionId}/failed" with both GUIDs in their default hyphenated
        /// form.
        /// </summary>
        private string GenerateExecutionBaseUrl(Guid taskId, Guid executionId)
        {
            return string.Format(CultureInfo.InvariantCulture, "execution/{0}/{1}/", taskId, executionId);
        }
    }
}
