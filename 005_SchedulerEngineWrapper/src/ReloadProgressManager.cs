/*
 * Polls the engine for the progress of one reload and writes a summary of it to the system log.
 * Two interval triggers, each created disabled and with its own cancellation source, are wired to
 * Collect and Log; Start enables both, and Stop disables them and writes one last summary. Collect
 * merges each fetched ProgressData into one shared snapshot and Log reads that snapshot, with
 * _locker guarding the snapshot and the running flag. The Handle given to the constructor is used
 * for every progress query, so it must match the handle the reload itself was started with.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Garvovex.Sense.Common.Triggers;
using Scheduler.EngineWrapper.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.EngineWrapper
{
    public class ReloadProgressManager : IDisposable
    {
        private readonly ILogScope _log;
        private readonly IntervalTrigger _collectionIntervalTrigger;
        private readonly IntervalTrigger _logIntervalTrigger;
        private readonly CancellationTokenSource _ctsCollection;
        private readonly CancellationTokenSource _ctsLog;
        private readonly IEngineSDK _engineSDK;
        private readonly object _locker = new object();

        /// <summary>
        /// Merged snapshot: null until the first successful Collect while running, and reset to
        /// null if merging throws.
        /// </summary>
        private ProgressData _latestProgressData;
        private bool _running;
        private bool _disposed;

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "ReloadProgressManager is created and disposed as part of ExecuteReloadSequence")]
        public ReloadProgressManager(TimeSpan collectionInterval, TimeSpan logInterval, IEngineSDK engineSDK, Guid handle, ILogScope logScope)
        {
            _log = logScope.SubScope(GetType());

            _engineSDK = engineSDK;
            Handle = handle;

            _ctsCollection = new CancellationTokenSource();
            // Created disabled so that no polling or logging happens before Start; ReloadProvider
            // calls Start only after the app has been opened and cleared.
            _collectionIntervalTrigger = new IntervalTrigger(_ctsCollection.Token, logScope.QsLogManager)
            {
                Enabled = false,
                Interval = collectionInterval
            };

            _collectionIntervalTrigger.RegisterAction(Collect);

            _ctsLog = new CancellationTokenSource();
            _logIntervalTrigger = new IntervalTrigger(_ctsLog.Token, logScope.QsLogManager)
            {
                Enabled = false,
                Interval = logInterval
            };
            _logIntervalTrigger.RegisterAction(Log);
        }

        public Guid Handle { get; }

        public void Start()
        {
            lock (_locker)
            {
                _running = true;
                _collectionIntervalTrigger.Enabled = true;
                _logIntervalTrigger.Enabled = true;
            }
        }

        public void Stop()
        {
            lock (_locker)
            {
                // Makes Stop idempotent: ReloadProvider calls it once the reload returns and again
                // when the sequence ends, and only the first call logs.
                if (!_running)
                {
                    return;
                }

                _running = false;
                _collectionIntervalTrigger.Enabled = false;
                _logIntervalTrigger.Enabled = false;

                // Writes a final summary so the last collected state is logged even if the log
                // interval has not elapsed; Log takes _locker again, which works because C# locks
                // are re-entrant on the same thread.
                Log();
            }
        }

        private void Log()
        {
            string logData;
            lock (_locker)
            {
                if (_latestProgressData == null)
                {
                    return;
                }

                try
                {
                    if (_latestProgressData.Milliseconds > 0)
                    {
                        logData = string.Format(CultureInfo.InvariantCulture,
                            "{0} milliseconds of reload elapsed from Engine", _latestProgressData.Milliseconds);
                        _log.System.Info(logData);
                    }
                    if (!string.IsNullOrEmpty(_latestProgressData.TransientProgress))
                    {
                        logData = string.Format(CultureInfo.InvariantCulture,
                            "Transient progress from Engine: {0}", _latestProgressData.TransientProgress);
                        _log.System.Info(logData);
                    }
                    if (!string.IsNullOrEmpty(_latestProgressData.PersistentProgress))
                    {
                        logData = string.Format(CultureInfo.InvariantCulture,
                            "Persistent progress from Engine: {0}", _latestProgressData.PersistentProgress);
                        _log.System.Info(logData);
                    }
                    if (_latestProgressData.ErrorData != null)
                    {
                        _latestProgressData.ErrorData.ToList().ForEach(error =>
                        {
                            logData = string.Format(CultureInfo.InvariantCulture,
                                "Error from Engine. Code {0} with message: {1} on line {2}",
                                error.ErrorDataCode, error.Error, error.Line);
                            _log.System.Info(logData);
                        });
                    }
                }
                catch (Exception ex)
                {
                    _log.System.Error("Unexpected exception caught when trying to log reload progress", ex);
                }
            }
        }

        private void Collect()
        {
            ProgressData newProgress;

            try
            {
                // Fetched outside the lock so that a slow engine call does not block Log or Stop;
                // .Result blocks this callback until the call ends, and any failure simply skips
                // this tick.
                newProgress = _engineSDK.GetProgressAsync(new AsyncHandle(Handle.ToString())).Result;
            }
            catch
            {
                return;
            }

            lock (_locker)
            {
                try
                {
                    // Stop may have run while the query was in flight, so its result is dropped
                    // and nothing changes after the final log.
                    if (!_running)
                    {
                        return;
                    }

                    if (_latestProgressData == null)
                    {
                        _latestProgressData = new ProgressData();
                    }

                    // A field overwrites the snapshot only when it carries a value, so the last
                    // non-empty value is kept: if one tick reports transient progress "Loading"
                    // and the next reports an empty string, "Loading" is still what gets logged.
                    if (newProgress.Milliseconds > 0)
                    {
                        _latestProgressData.Milliseconds = newProgress.Milliseconds;
                    }
                    if (!string.IsNullOrEmpty(newProgress.TransientProgress))
                    {
                        _latestProgressData.TransientProgress = newProgress.TransientProgress;
                    }
                    if (!string.IsNullOrEmpty(newProgress.PersistentProgress))
                    {
                        _latestProgressData.PersistentProgress = newProgress.PersistentProgress;
                    }
                    if (newProgress.ErrorData != null)
                    {
                        // The error list is replaced as a whole, not appended to.
                        _latestProgressData.ErrorData = newProgress.ErrorData;
                    }
                }
                catch
                {
                    // A null newProgress lands here through a NullReferenceException, which clears
                    // the snapshot so that Log writes nothing until a later tick succeeds.
                    _latestProgressData = null;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (!disposing)
            {
                return;
            }

            // The triggers are disposed before the cancellation sources their tokens come from.
            _collectionIntervalTrigger?.Dispose();
            _logIntervalTrigger?.Dispose();
            _ctsCollection?.Dispose();
            _ctsLog?.Dispose();

            _disposed = true;
        }
    }
}
