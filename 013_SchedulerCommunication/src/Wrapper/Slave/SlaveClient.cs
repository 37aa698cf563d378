/*
 * Talks to a scheduler node over HTTPS through a task REST client. It starts and stops task
 * executions and asks whether a task can run, is running or has an active session. The constructor
 * fixes the node address and picks the underlying REST client once; each method then passes a
 * relative path to that client.
 */
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Communication.Communication;
using Scheduler.Communication.Util;
using Scheduler.Domain.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Scheduler.Communication.Wrapper.Slave
{
    public class SlaveClient : ISlaveClient
    {
        private readonly ITaskRestClient _restClient;

        public SlaveClient(IBaseRESTClientFactory baseRESTClientFactory, Func<IBaseRESTClient, string, ISchedulerRestClient> schedulerRestClientProvider, string hostName)
        {
            Uri = new UriBuilder(Uri.UriSchemeHttps, hostName, 5151, "qss").Uri;
            var baseRest = baseRESTClientFactory.Create(Uri, GarvovexSenseService.Scheduler, null);
            // The provider may wrap the base client. If the provider is null or returns null, the
            // unwrapped base client is used.
            var schedulerRest = schedulerRestClientProvider?.Invoke(baseRest, "SlaveClient");
            _restClient = new TaskRestClient(schedulerRest ?? baseRest);
        }

        public Uri Uri { get; }

        public Task StartTask(Guid taskId, Guid executionId, IUserInfo userInfo)
        {
            // Start and stop are both POSTs with an empty string body; the action is given
            // entirely by the path.
            return _restClient.Post(CreateUri(taskId, executionId, userInfo), string.Empty);
        }

        public Task StopTask(Guid taskId, Guid executionId, IUserInfo userInfo)
        {
            return _restClient.Post(CreateUri(taskId, executionId, userInfo, true), string.Empty);
        }

        public Task<TaskVerificationResponse> CanExecuteTask(Guid taskId, CancellationToken? cancellation)
        {
            // This is the only query here that forwards a cancellation token.
            return _restClient.Get<TaskVerificationResponse>("verification/task/" + taskId + "/canexecute/", null, null, cancellation);
        }

        public Task<bool> TaskExecuting(Guid taskId)
        {
            return _restClient.Get<bool>("verification/task/" + taskId + "/isexecuting/");
        }

        public Task<bool> SessionActive(Guid taskExecutionSessionId)
        {
            return _restClient.Get<bool>("verification/execution/" + taskExecutionSessionId + "/isactive/");
        }

        public Task<List<Guid>> ExecutingTasks()
        {
            return _restClient.Get<List<Guid>>("execution/executingtasks");
        }

        public Task<List<Guid>> ActiveExecutions()
        {
            return _restClient.Get<List<Guid>>("execution/activeexecutions");
        }

        private string CreateUri(Guid taskId, Guid executionId, IUserInfo userInfo, bool isStop = false)
        {
            // For task T and execution E this gives execution/T/start/E, or execution/T/stop/E
            // when stopping. User info is appended as the userinfo query value in its original
            // format.
            var uri = "execution/" + taskId + "/start/" + executionId;
            if (isStop)
            {
                uri = "execution/" + taskId + "/stop/" + executionId;
            }
            if (userInfo != null)
            {
                uri = $"{uri}?userinfo={userInfo.OriginalFormat}";
            }
            return uri;
        }
    }
}
