/*
 * Samples total processor time every five seconds and keeps the result in CurrentLoad. Start
 * creates a performance counter, a cancellation source and an interval trigger, registers
 * CalculateLoad on the trigger and then enables it. Stop and Dispose tear down the same three
 * objects. Readings are scaled by 100 and rounded; a failed reading sets the load to -1 and is
 * logged, at high severity only periodically.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Garvovex.Sense.Common.Triggers;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Slave.Master
{
    public class LoadBalanceHelper : ILoadBalanceHelper, IDisposable
    {
        /// <summary>
        /// Value that CurrentLoad takes when the counter cannot be read.
        /// </summary>
        public const int CURRENTLOAD_INVALID = -1;
        private readonly ILogScope _log;
        /// <summary>
        /// Sampling interval. Combined with the every-60th-failure rule below, a persistent fault
        /// is logged at Fatal about once every five minutes.
        /// </summary>
        private readonly TimeSpan _delay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Counts failed readings and is never reset, so the Fatal throttle keeps its phase across
        /// recoveries.
        /// </summary>
        private int _failureCount;
        private bool _disposed;
        private bool _running;
        private PerformanceCounter _cpuPerformanceCounter;
        private CancellationTokenSource _cancellationTokenSource;
        private IntervalTrigger _intervalTrigger;

        public LoadBalanceHelper(ILogScope logScope)
        {
            _log = logScope.SubScope(GetType());
        }

        public int CurrentLoad { get; private set; }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Will be disposed when stopped or this class is disposed")]
        public void Start()
        {
           // The _running flag makes a second Start do nothing instead of creating a second
           // counter and trigger.
           if (_running == false)
            {
                InitializeCpuPerformanceCounter();

                _cancellationTokenSource = new CancellationTokenSource();

                // Created disabled and switched on only after CalculateLoad is registered.
                _intervalTrigger = new IntervalTrigger(_cancellationTokenSource.Token, _log.QsLogManager)
                {
                    Interval = _delay,
                    Enabled = false,
                };
                _intervalTrigger.RegisterAction(CalculateLoad);

                _intervalTrigger.Enabled = true;
                _running = true;
            }
        }

        public void Stop()
        {
            // Acts only after a completed Start. The token is cancelled before anything is
            // disposed, and each object is then disposed and cleared so that Start can build new
            // ones.
            if (_running && _cancellationTokenSource != null && _cpuPerformanceCounter != null && _intervalTrigger != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;

                _cpuPerformanceCounter.Dispose();
                _cpuPerformanceCounter = null;

                _intervalTrigger.Dispose();
                _intervalTrigger = null;
                _running = false;
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Will be disposed when stopped or this class is disposed")]
        private void InitializeCpuPerformanceCounter()
        {
            _cpuPerformanceCounter = new PerformanceCounter
            {
                CategoryName = "Processor",
                CounterName = "% Processor Time",
                InstanceName = "_Total"
            };
        }

        /// <summary>
        /// Called on each trigger tick. NextValue yields a percentage, which is multiplied by 100
        /// and rounded, so a reading of 37.5 stores 3750.
        /// </summary>
        private void CalculateLoad()
        {
            try
            {
                CurrentLoad = (int)Math.Round(this._cpuPerformanceCounter.NextValue() * 100);
            }
            catch (InvalidOperationException exception)
            {
                CurrentLoad = CURRENTLOAD_INVALID;

                // Because the check comes before the increment, this logs at Fatal on the first
                // failure and then on every 60th (counts 0, 60, 120 and so on); every failure is
                // also logged at Debug.
                if (_failureCount % 60 == 0)
                {
                    _log.System.Fatal("Unhandled exception: Failed to access performance counter data. Make sure that performance counters are enabled or try rebuilding them with lodctr /R.", exception);
                }

                _log.System.Debug("Unhandled exception: Failed to access performance counter data. Make sure that performance counters are enabled or try rebuilding them with lodctr /R.", exception);
                Interlocked.Increment(ref this._failureCount);
            }
            catch (UnauthorizedAccessException exception)
            {
                CurrentLoad = CURRENTLOAD_INVALID;

                if (_failureCount % 60 == 0)
                {
                    _log.System.Fatal("Unhandled exception: Failed to access performance counter data. Check if user running the services belongs to the Performance Monitor Users group.", exception);
                }

                _log.System.Debug("Unhandled exception: Failed to access performance counter data. Check if user running the services belongs to the Performance Monitor Users group.", exception);
                Interlocked.Increment(ref this._failureCount);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only once, guarded by _disposed. It disposes the objects without cancelling the
        /// token and clears the fields even when disposing is false.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                _disposed = true;
                if (disposing)
                {
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Dispose();
                    }

                    if (_cpuPerformanceCounter != null)
                    {
                        _cpuPerformanceCounter.Dispose();
                    }

                    _intervalTrigger?.Dispose();
                }

                _cancellationTokenSource = null;
                _cpuPerformanceCounter = null;
                _intervalTrigger = null;
            }
        }
    }
}
