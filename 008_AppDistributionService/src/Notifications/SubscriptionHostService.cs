/*
 * Runs in the background to keep notification subscriptions registered while the message queue is
 * available. ExecuteAsync retries adding subscriptions through the validation monitor every 500 ms
 * until one attempt succeeds, then starts the queue and event manager and pings the subscriptions
 * once per renewal interval. A failed ping, or an empty handle list, re-adds them. Monitor
 * callbacks tear down on failure and rebuild on recovery. StopAsync removes the subscriptions
 * before the base service stops.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using AppDistributionService.Event;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue;
using Garvovex.ServiceUtils.Services;
using Garvovex.ServiceUtils.Validation;
using Polly;

namespace AppDistributionService.Notifications
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public class SubscriptionHostService : BackgroundTaskService
    {
        private readonly EventManager _eventManager;
        private readonly IMessageQueue _messageQueue;
        private readonly ISubscriptionManager _subscriptionManager;
        private readonly ValidationStatusMonitor _monitor;
        private readonly TimeSpan _refreshTimeout;
        private readonly IAsyncPolicy _startupPolicy;
        private bool _disposed;

        public SubscriptionHostService(ILogger<SubscriptionHostService> logger,
            EventManager eventManager,
            IMessageQueue messageQueue,
            ISubscriptionManager subscriptionManager,
            ValidationStatusMonitor monitor,
            SubscriptionConfiguration config)
            : base(logger)
        {
            _eventManager = eventManager;
            _messageQueue = messageQueue;
            _subscriptionManager = subscriptionManager;
            _monitor = monitor;
            // A value of 0 makes Task.Delay finish at once, so the keep-alive loop pings without
            // pause.
            _refreshTimeout = TimeSpan.FromSeconds(config.NotificationRenewalSeconds);
            // Retries on every exception with no limit; only cancelling the token passed to
            // ExecuteAsync ends it, with OperationCanceledException caught in ExecuteAsync.
            _startupPolicy = Policy
                .Handle<Exception>()
                .WaitAndRetryForeverAsync(retry => TimeSpan.FromMilliseconds(500),
                                          (ex, time) => Logger.LogInformation("Waiting for Message Queue to start. Error {message}", ex.Message));
        }

        /// <summary>
        /// If removal throws, the error is logged and rethrown, and base.StopAsync is not reached.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _subscriptionManager.RemoveSubscriptions();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failure when removing MQ subscriptions, error {message}", ex.Message);
                throw;
            }
            await base.StopAsync(cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken token)
        {
            try
            {
                Logger.LogInformation("Starting Message Queue.");

                // Make sure message queue has started
                await _startupPolicy.ExecuteAsync(ct => _monitor.Wait(_ => AddSubscriptions(), "Initialize Message Queue", ct), token);

                // Reached only after one attempt to add subscriptions has succeeded, so the queue
                // never starts without them.
                Initialize();
                Logger.LogInformation("Message Queue started.");
                
                while (!token.IsCancellationRequested)
                {
                    // Cancelling the token makes Delay throw OperationCanceledException, which
                    // ends the loop and is logged as cancellation.
                    await Task.Delay(_refreshTimeout, token);
                    // KeepAlive catches its own errors, so a failed ping does not stop this loop.
                    await KeepAlive();
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogInformation("{serviceName} cancellation requested.", nameof(SubscriptionHostService));
            }
        }

        /// <summary>
        /// Disposes only the event manager, once, and only when called from Dispose rather than a
        /// finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _eventManager?.Dispose();
                }

                _disposed = true;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Registered after the first start, so the callbacks handle later changes in validation
        /// status: success re-adds subscriptions before restarting the queue and event manager, and
        /// failure stops the queue before dropping event and notification subscriptions.
        /// </summary>
        private void Initialize()
        {
            _messageQueue.Start();
            _eventManager.Initialize();

            _monitor.SubscribeSuccess(async () =>
            {
                await AddSubscriptions();

                _messageQueue.Start();
                _eventManager.Initialize();
            });

            _monitor.SubscribeFailure(async () =>
            {
                _messageQueue.Stop();

                _eventManager.RemoveSubscriptions();

                await _subscriptionManager.RemoveSubscriptions();
            });
        }

        /// <summary>
        /// Rethrows after logging so the startup retry policy sees the failure and tries again.
        /// </summary>
        private async Task AddSubscriptions()
        {
            Logger.LogInformation("Adding subscriptions.");

            try
            {
                await _subscriptionManager.AddSubscriptions();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failure when adding MQ subscriptions, error {message}.", ex.Message);
                throw;
            }
        }

        private async Task KeepAlive()
        {
            Logger.LogDebug("Ping subscriptions.");

            try
            {
                var cts = new CancellationTokenSource();
                // Stays true unless the ping delegate runs and reports a broken or empty
                // subscription set.
                var alive = true;
                await _monitor.Wait(async ct => { alive = await _subscriptionManager.KeepAlive(); }, "Refresh Subscriptions", cts.Token);
                if (!alive)
                {
                    // Re-adding replaces every handle, not just the broken one.
                    await AddSubscriptions();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failure to ping all MQ subscriptions, error {message}", ex.Message);
            }
        }
    }
}
