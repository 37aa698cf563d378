/*
 * Keeps one consumer per topic and routes notifications from an event listener to them. Subscribe
 * creates the topic's consumer through the factory on first use and adds handlers to it;
 * Unsubscribe disposes the consumer when its last handler goes. Start launches a listen loop that
 * signals the consumer of each notified topic. Stop cancels the shared token source and replaces
 * it, and the next Start reruns every consumer on the new token. The consumer map and the stopped
 * flag are read and changed under a lock on the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public class MessageQueue : IMessageQueue
    {
        /// <summary>
        /// One consumer per topic string; that consumer's generic argument fixes the payload type
        /// for the topic.
        /// </summary>
        private readonly IDictionary<string, IMessageConsumer> _consumers = new ConcurrentDictionary<string, IMessageConsumer>();
        private readonly ILogger<MessageQueue> _logger;
        private readonly IEventListener _listener;
        private readonly IConsumerFactory _consumerFactory;
        /// <summary>
        /// Replaced by Stop, so a Listen loop or consumers started afterwards get a fresh token
        /// that has not been cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Blocks a second Start until Stop clears it.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set by Stop, which cancels the consumer loops; the next Start runs them again.
        /// </summary>
        private bool _consumersStopped;
        private bool _disposed;

        public MessageQueue(ILogger<MessageQueue> logger, IEventListener listener, IConsumerFactory consumerFactory)
        {
            _logger = logger;
            _listener = listener;
            _consumerFactory = consumerFactory;
        }

        public void Start()
        {
            ThrowIfDisposed();

            if (_started)
            {
                throw new InvalidOperationException("Message queue listener already started");
            }

            _logger.LogInformation("Starting message queue listener.");
            // Listen reads _cts.Token when it begins running.
            Task.Run(Listen, _cts.Token);
            lock (_consumers)
            {
                // False on the first Start, so nothing reruns then; consumers subscribed earlier
                // are already running on the current token.
                if (_consumersStopped)
                {
                    foreach (var consumer in _consumers.Values)
                    {
                        consumer.Run(_cts.Token);
                    }
                    _consumersStopped = false;
                }
            }
            _started = true;
        }

        public void Stop()
        {
            ThrowIfDisposed();

            if (_started)
            {
                if (!_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                }

                // The old source is disposed and replaced, and the consumers keep their cancelled
                // linked tokens until Start runs them again.
                _cts.Dispose();
                _cts = new CancellationTokenSource();
                lock (_consumers)
                {
                    _consumersStopped = true;
                }
                _started = false;
            }
        }

        public SubscriptionToken Subscribe<T>(string topic, Func<Message<T>, Task> messageHandler)
        {
            ThrowIfDisposed();
            _logger.LogInformation("Adding message subscription for topic '{topic}'.", topic);

            lock (_consumers)
            {
                // For an existing topic the handler joins the current consumer only if the payload
                // type matches; otherwise the exception names the registered type, e.g.
                // subscribing int to a topic held by MessageConsumer<string> reports
                // System.String.
                if (_consumers.TryGetValue(topic, out var c))
                {
                    if (c is MessageConsumer<T> consumer)
                    {
                        return consumer.AddHandler(messageHandler);
                    }

                    throw new ArgumentException(
                        $"A message handler with a different type has already been registered for this topic. Expected type: '{c.GetType().GenericTypeArguments[0]}'.");
                }

                // The first subscriber to a topic creates its consumer.
                var newConsumer = _consumerFactory.Create<T>(topic);
                _consumers.Add(topic, newConsumer);
                var token = newConsumer.AddHandler(messageHandler);
                // Consumers run on the current token: Stop cancels them and the next Start runs
                // them again; one subscribed while stopped first runs at that Start.
                if (!_consumersStopped)
                {
                    newConsumer.Run(_cts.Token);
                }

                return token;
            }
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            ThrowIfDisposed();
            _logger.LogInformation("Removing message subscription for topic '{topic}'.", token.Topic);

            lock (_consumers)
            {
                // The indexer throws KeyNotFoundException when the topic has no consumer, e.g.
                // after its last handler was already removed.
                var consumer = _consumers[token.Topic];
                consumer.RemoveHandler(token);

                // Removing the emptied consumer means a later Subscribe to this topic builds a
                // fresh one.
                if (consumer.HandlerCount == 0)
                {
                    _consumers.Remove(token.Topic);
                    consumer.Dispose();
                }
            }
        }

        /// <summary>
        /// Publishing is not offered by this type; every call throws NotSupportedException.
        /// </summary>
        public Task PublishAsync<T>(string topic, T payload) => throw new NotSupportedException();

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Cancellation errors are only logged, so the consumers below are still
                    // disposed.
                    try
                    {
                        _cts.Cancel();
                        _cts.Dispose();
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(e, "{name} cancellation failed", nameof(MessageQueue));
                    }

                    lock (_consumers)
                    {
                        foreach (var consumer in _consumers.Values)
                        {
                            consumer.Dispose();
                        }
                    }
                }

                _disposed = true;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// Calls the listener in a loop, passing a callback that signals the topic's consumer under
        /// the lock; notifications for topics with no consumer are dropped. Cancellation ends the
        /// loop, and any other error is logged and the call retried after 3 seconds.
        /// </summary>
        private async Task Listen()
        {
            _logger.LogInformation("Started listening for message queue notifications.");
            // Read once, so a Stop that replaces _cts still ends this loop through the old,
            // cancelled token.
            var token = _cts.Token;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    await _listener.Listen(topic =>
                    {
                        lock (_consumers)
                        {
                            if (_consumers.TryGetValue(topic, out var consumer))
                            {
                                _logger.LogDebug("Signaling consumer with topic {topic}.", topic);
                                consumer.Signal();
                            }
                        }
                    }, token);
                }
                catch (OperationCanceledException)
                {
                    // this happens when the token is canceled, so simply ignore and return
                    _logger.LogInformation("Stopped listening for message queue notifications.");
                    return;
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error processing message queue notifications.");
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                }
            }
        }
    }

    /// <summary>
    /// Has no Equals override, so tokens compare by reference: two tokens for the same topic are
    /// different dictionary keys.
    /// </summary>
    public class SubscriptionToken
    {
        public SubscriptionToken(string topic)
        {
            Topic = topic;
        }

        public string Topic { get; }
    }
}
