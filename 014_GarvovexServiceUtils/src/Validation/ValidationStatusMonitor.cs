/*
 * Runs an action only once IValidationService.Validate succeeds. Wait checks, records the outcome
 * and, on failure, logs and pauses RetryInterval before checking again. SetStatus compares each
 * outcome with the last one under a semaphore, and on a change runs a copy of the matching
 * subscriber list in order; callback exceptions are logged and swallowed. The status is shared by
 * every concurrent Wait call, and the first outcome only records.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Garvovex.ServiceUtils.Validation
{
    /// <summary>
    /// Runs work only while the validation service succeeds. Wait checks first and, while the
    /// check fails, waits and checks again; each change between failing and succeeding calls the
    /// failure or success subscribers once.
    /// </summary>
    public class ValidationStatusMonitor
    {
        private readonly IValidationService _validationService;
        private readonly ILogger<ValidationStatusMonitor> _logger;
        private readonly List<Func<Task>> _onSuccess = new List<Func<Task>>();
        private readonly List<Func<Task>> _onFailure = new List<Func<Task>>();
        private readonly SemaphoreSlim _statusLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until the first check; a change from null calls no subscribers.
        /// </summary>
        private bool? _valid;

        public ValidationStatusMonitor(IValidationService validationService, ILogger<ValidationStatusMonitor> logger)
        {
            _validationService = validationService;
            _logger = logger;
        }

        /// <summary>
        /// Pause between checks while validation fails.
        /// </summary>
        public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(10);

        public void SubscribeSuccess(Func<Task> callback)
        {
            // Locking the list itself keeps Add apart from the copy SetStatus takes, so a
            // subscriber may be added while callbacks run.
            lock (_onSuccess)
            {
                _onSuccess.Add(callback);
            }
        }

        public void SubscribeFailure(Func<Task> callback)
        {
            lock (_onFailure)
            {
                _onFailure.Add(callback);
            }
        }

        public async Task Wait(Func<CancellationToken, Task> action, string operationName, CancellationToken token)
        {
            while (true)
            {
                // Cancellation during the pause makes Task.Delay throw, so a cancelled wait never
                // runs the action.
                token.ThrowIfCancellationRequested();
                var result = await _validationService.Validate();
                // Success is recorded too, so after failed checks the success subscribers finish
                // before the action starts.
                await SetStatus(result.Succeeded);

                if (result.Succeeded)
                {
                    break;
                }

                _logger.LogWarning("{operation} is waiting: validation failed: {failure}", operationName, result.Failure);
                await Task.Delay(RetryInterval, token);
            }

            await action(token);
        }

        private async Task SetStatus(bool valid)
        {
            // A SemaphoreSlim rather than lock, because callbacks are awaited while it is held;
            // concurrent Waits therefore finish one transition's callbacks before the next outcome
            // is compared.
            await _statusLock.WaitAsync();
            try
            {
                var previous = _valid;
                _valid = valid;
                // Example: null then false records only; false then false does nothing; false then
                // true runs the success subscribers.
                if (previous == null || previous == valid)
                {
                    return;
                }

                List<Func<Task>> callbacks;
                var subscribers = valid ? _onSuccess : _onFailure;
                lock (subscribers)
                {
                    // The copy lets callbacks run outside the list lock; subscribers added
                    // meanwhile wait for the next change.
                    callbacks = new List<Func<Task>>(subscribers);
                }

                _logger.LogInformation("Validation status changed to {status}.", valid ? "valid" : "invalid");
                foreach (var callback in callbacks)
                {
                    try
                    {
                        await callback();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Validation status callback failed: {message}", e.Message);
                    }
                }
            }
            finally
            {
                _statusLock.Release();
            }
        }
    }
}
