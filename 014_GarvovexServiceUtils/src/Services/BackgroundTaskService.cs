/*
 * Base for hosted services whose work is one long-running ExecuteAsync. StartAsync runs it on the
 * thread pool and returns at once. StopAsync cancels the shared token source and waits until the
 * task ends or the host's stop token fires, whichever comes first. Dispose cancels and disposes
 * the token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.Services
{
    /// <summary>
    /// A hosted service running one long task: ExecuteAsync starts with the host and its token is
    /// cancelled when the host stops.
    /// </summary>
    public abstract class BackgroundTaskService : IHostedService, IDisposable
    {
        private readonly CancellationTokenSource _stoppingCts = new CancellationTokenSource();
        private Task _executingTask;

        protected BackgroundTaskService(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }

        protected abstract Task ExecuteAsync(CancellationToken token);

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            // Every exception is caught and logged here, including an OperationCanceledException
            // from a cancelled ExecuteAsync, so the task itself always completes successfully and
            // never faults the host.
            _executingTask = Task.Run(async () =>
            {
                try
                {
                    await ExecuteAsync(_stoppingCts.Token);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "{service} stopped with an error: {message}", GetType().Name, e.Message);
                }
            });

            return Task.CompletedTask;
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            // StopAsync before StartAsync has no task to stop.
            if (_executingTask == null)
            {
                return;
            }

            if (!_stoppingCts.IsCancellationRequested)
            {
                _stoppingCts.Cancel();
            }

            // Waits for the task to end, or for the host's stop timeout.
            await Task.WhenAny(_executingTask, Task.Delay(Timeout.Infinite, cancellationToken));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_stoppingCts.IsCancellationRequested)
                {
                    _stoppingCts.Cancel();
                }
                _stoppingCts.Dispose();
            }
        }
    }
}
