/*
 * Builds one REST client for the Repository service and hands it out, while separately checking
 * that the service answers its about endpoint. The constructor creates a base client for the given
 * URI, optionally wraps it through the supplied provider, and wraps the result in a task client.
 * GetClient returns that same client on every call. Activate runs the availability probe through a
 * backoff retry executor, and Deactivate closes that executor. GetClient works whether or not
 * either has been called.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Communication.Communication;
using Scheduler.Communication.Util;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Scheduler.Communication.Wrapper.Repository {
    public class RepositoryConnection : IRepositoryConnection {
        private readonly ILogScope _log;

        private readonly ITaskRestClient _restClient;

        /// <summary>
        /// Without a URI, connects to the local Repository on port 4242 under the /qrs path.
        /// </summary>
        public RepositoryConnection(ILogScope logScope, IBaseRESTClientFactory baseRestClientFactory, Func<IBaseRESTClient, string, ISchedulerRestClient> schedulerRestClientProvider) :
            this(logScope, baseRestClientFactory, schedulerRestClientProvider, new Uri(Format.AsInvariant($"https://localhost:{4242}/qrs"))) {
        }

        public RepositoryConnection(ILogScope logScope, IBaseRESTClientFactory baseRestClientFactory, Func<IBaseRESTClient, string, ISchedulerRestClient> schedulerRestClientProvider, Uri repositoryUri) {
            _log = logScope.SubScope(GetType());
            IBaseRESTClient baseRestClient = baseRestClientFactory.Create(repositoryUri, GarvovexSenseService.Repository);
            // If the provider is null, or returns null, the next line uses the base client
            // directly.
            ISchedulerRestClient schedulerRestClient = schedulerRestClientProvider?.Invoke(baseRestClient, "RepositoryClient");
            _restClient = new TaskRestClient(schedulerRestClient ?? baseRestClient);
        }

        /// <summary>
        /// Waits between retries start at 2 seconds and are capped at 16 seconds.
        /// </summary>
        private readonly IBackoffRetryTaskExecutor _connectExecutor = new BackoffRetryTaskExecutor(
            initialInterval: TimeSpan.FromSeconds(2),
            maxInterval: TimeSpan.FromSeconds(16),
            slowDownTries: 10);

        public Task<ITaskRestClient> GetClient() {
            /* This client is singleton. No need for worrying about RESTClientReady failing. */
            return Task.FromResult(_restClient);
        }

        /// <summary>
        /// Activate this connection. This will block until a successful connection is established. The connectivity is checked via about.
        /// </summary>
        public async Task Activate() {
            // Returns only after the probe completes without throwing; the success message is
            // logged after that.
            await _connectExecutor.Execute(CheckRepositoryAvailability, OnFailNotification);
            _log.System.Info("Successfully contacted Repository.");
        }

        /// <summary>
        /// Deactivate the underlying connection and prevent further tries (this is nothing that can be changed.)
        /// </summary>
        public void Deactivate() {
            _connectExecutor.Close();
        }

        /// <summary>
        /// Logs only when the executor reports a slowdown, and returns an already completed task.
        /// </summary>
        private Task OnFailNotification(TimeSpan retryInterval, int tries, bool slowdown) {
            if (slowdown) {
                _log.System.Debug(FormatHelper.With("Have tried to contact the repository {0} times. Slowing down...", tries));
            }
            return TaskUtil.SuccessfulTask();
        }

        private async Task CheckRepositoryAvailability() {
            try {
                // The response body is discarded, so any successful reply counts as reachable.
                await _restClient.Get<object>("about");
            } catch (Exception e) {
                _log.System.Warn("Failed to contact Repository.", e);
                // Rethrowing lets the retry executor see this attempt as failed.
                throw;
            }
        }
    }
}
