/*
 * Pulls messages for one topic from a reader and passes each one to every registered handler. Run
 * starts a background loop that takes a semaphore slot, starts one read-and-dispatch without
 * awaiting it, then waits on the event. A read that returns a message signals the event again, so
 * a backlog drains without waiting between messages. The semaphore caps how many reads are in
 * flight at once, and Dispose stops the loop through a linked token before disposing the wait
 * handle and the reader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.MessageQueue.Handlers;
using Garvovex.ServiceUtils.Threading.Extensions;

namespace Garvovex.ServiceUtils.MessageQueue
{
    /// <summary>
    /// A message consumer that automatically consumes messages from a <see cref="IMessageReader{T}"/>
    /// </summary>
    public class MessageConsumer<T> : IMessageConsumer
    {
        private readonly EventWaitHandle _event;
        private readonly SemaphoreSlim _messagesProcessingSemaphore;
        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by token identity, so adding the same delegate twice gives two entries and it runs
        /// twice; the concurrent dictionary lets handlers be added or removed while a dispatch is
        /// enumerating them.
        /// </summary>
        private readonly IDictionary<SubscriptionToken, Func<Message<T>, Task>> _messageHandlers;
        /// <summary>
        /// Optional; when null, every handler failure is logged and rethrown.
        /// </summary>
        private readonly FailureHandler _failureHandler;
        private readonly TimeSpan _notificationTimeout;
        private readonly IMessageReader<T> _reader;
        private readonly string _topic;
        /// <summary>
        /// Cancelled by Dispose and linked into Run's token, so disposal alone ends the loop.
        /// </summary>
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();
        private bool _disposed;

        public MessageConsumer(IMessageReader<T> reader, string topic,
            TimeSpan notificationTimeout,
            int maxParallelConsumptions,
            ILogger logger,
            FailureHandler failureHandler = null)
        {
            _topic = topic;
            _reader = reader;
            _logger = logger;
            _failureHandler = failureHandler;
            _notificationTimeout = notificationTimeout;

            _messageHandlers = new ConcurrentDictionary<SubscriptionToken, Func<Message<T>, Task>>();
            // Auto-reset: each wait releases on one Set, and several Sets before a wait collapse
            // into a single wakeup.
            _event = new EventWaitHandle(false, EventResetMode.AutoReset);
            // Starts with maxParallelConsumptions free slots, so that many ProcessMessage calls
            // can overlap; a negative value makes this constructor throw.
            _messagesProcessingSemaphore = new SemaphoreSlim(maxParallelConsumptions);
        }

        public int HandlerCount => _messageHandlers.Count;

        public SubscriptionToken AddHandler(Func<Message<T>, Task> handler)
        {
            ThrowIfDisposed();

            // A fresh object per call, tagged with the topic; RemoveHandler needs this exact
            // instance.
            var token = new SubscriptionToken(_topic);
            _messageHandlers.Add(token, handler);
            
            return token;
        }

        public void RemoveHandler(SubscriptionToken token)
        {
            ThrowIfDisposed();
            _messageHandlers.Remove(token);
        }

        public void Signal()
        {
            ThrowIfDisposed();
            // Wakes the Run loop without waiting for the notification timeout.
            _event.Set();
        }

        public void Run(CancellationToken token)
        {
            ThrowIfDisposed();
            // With the linked token, either the caller's cancellation or Dispose ends the loop.
            token = CancellationTokenSource.CreateLinkedTokenSource(token, _disposeCts.Token).Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // ProcessMessage returns this slot in its finally block; if the token is
                    // cancelled here, WaitAsync throws OperationCanceledException and the task
                    // ends.
                    await _messagesProcessingSemaphore.WaitAsync(token);
                    // Not awaited: an async void method returns at its first await, so the loop
                    // moves on to Wait while the read continues, up to the semaphore limit.
                    ProcessMessage(token);
                    // Pauses on the auto-reset event, bounded by _notificationTimeout, until
                    // Signal or a finished read sets it.
                    await Wait();
                }
            }, token);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the first call does any work, and public members called afterwards throw
        /// ObjectDisposedException. The Set before the handle is disposed lets a loop that is
        /// blocked on the event wake up and see the cancellation.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _disposeCts.Cancel();
                    _event.Set();
                    _event.Dispose();
                    _reader.Dispose();
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Catches every exception itself because it is async void, and its finally block releases
        /// the slot Run took, even when a read fails.
        /// </summary>
        private async void ProcessMessage(CancellationToken token)
        {
            Message<T> message = null;

            try
            {
                // The reader gets InvokeHandlers as its callback; a null result means no message
                // was available, so there is no re-signal and the loop waits.
                message = await _reader.ProcessMessage(InvokeHandlers, token);

                // we successfully processed the current message, signal to process any other existing messages
                if (message != null)
                {
                    Signal();
                }
            }
            catch (Exception e)
            {
                // message is still null here when the reader itself threw, because the assignment
                // never completed.
                _logger.LogError(e, "Error handling message '{message}' from queue with topic '{topic}'", message, _topic);
            }
            finally
            {
                _messagesProcessingSemaphore.Release();
            }
        }

        private async Task Wait()
        {
            _logger.LogTrace("Waiting for new messages with topic '{topic}'.", _topic);
            await _event.WaitOneAsync(_notificationTimeout);
        }

        /// <summary>
        /// Runs the handlers one at a time, and the first one that throws skips the rest. If the
        /// failure handler returns true for this Id, the exception is swallowed and the message
        /// counts as handled; otherwise it is logged and rethrown to the reader. After a success,
        /// or a failure that was let through, Continue is called again with a null exception for
        /// the Id.
        /// </summary>
        private async Task InvokeHandlers(Message<T> message)
        {
            try
            {
                foreach (var handler in _messageHandlers.Values)
                {
                    await handler(message);
                }
            }
            catch (Exception e)
            {
                if (_failureHandler?.Continue(message.Id, e) != true)
                {
                    _logger.LogWarning(e, "Handler invocation failed for the message {messageId}, retrying.", message.Id);
                    throw;
                }
            }
            
            // Remove message failure state
            _failureHandler?.Continue(message.Id, null);
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }
    }
}
