/*
 * Subscribes the configured UpdateNotificationsEvent handlers to the message queue and later
 * unsubscribes them. Initialize asks the topic handler provider for handlers, subscribes each to
 * its topic and keeps the returned tokens. Each incoming message is then passed to its handler
 * through the notification lock, together with a token from one shared cancellation source.
 * Dispose cancels that source and removes the subscriptions, after which Initialize and
 * RemoveSubscriptions throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AppDistributionService.Model;
using AppDistributionService.Workflow.Locking;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;
using Garvovex.ServiceUtils.MessageQueue;
using Garvovex.ServiceUtils.MessageQueue.Handlers;

namespace AppDistributionService.Event
{
    public class EventManager : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly ITopicHandlerProvider _handlerConfigurationProvider;
        private readonly ILogger _logger;
        private readonly IMessageQueue _messageQueue;
        private readonly INotificationLock _notificationLock;
        /// <summary>
        /// Tokens returned by Subscribe, kept so RemoveSubscriptions can hand each one back to
        /// Unsubscribe.
        /// </summary>
        private readonly IList<SubscriptionToken> _subscriptions;
        private bool _disposed;

        public EventManager(
            IMessageQueue messageQueue,
            ITopicHandlerProvider handlerConfigurationProvider,
            INotificationLock notificationLock)
        {
            _logger = LoggingProvider.CreateLogger<EventManager>();
            _messageQueue = messageQueue;
            _handlerConfigurationProvider = handlerConfigurationProvider;
            _notificationLock = notificationLock;
            _subscriptions = new List<SubscriptionToken>();

            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Returns the same instance so the call can be chained after construction.
        /// </summary>
        public EventManager Initialize()
        {
            CheckDisposed();

            _logger.LogInformation("Register message subscriptions.");
            try
            {
                // Update notifications
                foreach (var notificationHandler in
                    _handlerConfigurationProvider.GetTopicHandlers<UpdateNotificationsEvent>())
                {
                    _subscriptions.Add(_messageQueue.Subscribe<UpdateNotificationsEvent>(
                        notificationHandler.Topic, message => {
                            _logger.LogDebug("Handling update message with Id={id} for app {appId}", message.Id, message.Payload.ResourceId);
                            // The task returned by the lock is what the queue receives as the
                            // result for this message.
                            return _notificationLock.Lock(() =>
                            notificationHandler.HandleEvent(
                                message.Payload) ,message.Payload, _cts.Token);
                        }));
                }             
            }
            catch (Exception e)
            {
                _logger.LogError("Error while setting up message subscriptions.", e);

                // Subscriptions made before the failure remain in _subscriptions, so a later
                // RemoveSubscriptions or Dispose still unsubscribes them.
                throw;
            }

            return this;
        }

        public void RemoveSubscriptions()
        {
            CheckDisposed();

            foreach (var subscription in _subscriptions)
            {
                _messageQueue.Unsubscribe(subscription);
            }

            // The list is cleared only after every Unsubscribe returns; if one throws, all tokens
            // stay in the list.
            _subscriptions.Clear();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
                if (disposing)
                {
                    // Cancelling first signals the token handed to handler calls before the
                    // subscriptions are taken down.
                    _cts.Cancel();
                    _cts.Dispose();
                    
                    try
                    {
                        // This runs while _disposed is still false, so its CheckDisposed passes; a
                        // failure is only logged so that disposal still completes.
                        RemoveSubscriptions();
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning("Failed to remove message subscriptions", e);

                    }
                }

            // Set even when disposing is false, so a repeated call does nothing and the public
            // methods throw.
            _disposed = true;
        }

        private void CheckDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }
        }
    }
}
