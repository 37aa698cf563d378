/*
 * Runs a background thread that copies thread pool, task scheduler and repository client figures
 * into the health collector every second. Every ten seconds the same thread writes all collected
 * metrics to the trace log. The thread polls every 100 ms until Stop signals the countdown event.
 * Report sorts by type, key and metric name, so lines keep the same order from one report to the
 * next.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Monitoring.Health;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Util
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class HealthReporter : IHealthReporter
    {
        private static readonly TimeSpan _threadPoolReadInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan _reportInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Deadlines are only checked on each poll, so a read or report can run up to about one
        /// poll late.
        /// </summary>
        private const int SLEEP_TIME_MS = 100;
        private readonly ILogScope _log;
        private readonly IHealthCollector _collector;
        private readonly IRepositoryClient _repositoryClient;
        /// <summary>
        /// Has a count of one, so the single Signal in Stop sets it and ends the loop.
        /// </summary>
        private readonly CountdownEvent _stop = new CountdownEvent(1);
        private Thread _thread;

        public HealthReporter(ILogScope log, IHealthCollector collector, IRepositoryClient repositoryClient)
        {
            _log = log.SubScope(GetType());
            _collector = collector;
            _repositoryClient = repositoryClient;
        }

        public void Start()
        {
            // A background thread does not keep the process alive if Stop is never called.
            _thread = new Thread(() =>
            {
                var nextThreadPoolRead = DateTime.Now + _threadPoolReadInterval;
                var nextReport = DateTime.Now + _reportInterval;
                while (!_stop.IsSet)
                {
                    Thread.Sleep(SLEEP_TIME_MS);

                    if (DateTime.Now > nextThreadPoolRead)
                    {
                        ReadExternalMetrics();
                        // Each next deadline is measured from when the work finished, so the
                        // intervals grow by the time spent reading or reporting.
                        nextThreadPoolRead = DateTime.Now + _threadPoolReadInterval;
                    }
                    if (DateTime.Now > nextReport)
                    {
                        Report();
                        nextReport = DateTime.Now + _reportInterval;
                    }
                }
            })
            { IsBackground = true };

            _thread.Start();
        }

        /// <summary>
        /// Overwrites the stored values with current thread pool limits and free thread counts and
        /// the current scheduler's maximum concurrency. When a repository client was given, it also
        /// stores that client's free, waiting and executing request counts.
        /// </summary>
        private void ReadExternalMetrics()
        {
            int minWorker, minIo;
            ThreadPool.GetMinThreads(out minWorker, out minIo);

            int maxWorker, maxIo;
            ThreadPool.GetMaxThreads(out maxWorker, out maxIo);

            int avWorker, avIo;
            ThreadPool.GetAvailableThreads(out avWorker, out avIo);

            var group = _collector["ThreadPool", "Threads"];

            group.Set("MinWorker", minWorker);
            group.Set("MinIO", minIo);
            group.Set("MaxWorker", maxWorker);
            group.Set("MaxIO", maxIo);
            group.Set("AvailableWorker", avWorker);
            group.Set("AvailableIO", avIo);

            group = _collector["TaskScheduler", "Concurrency"];

            // On this plain thread, which runs outside any task, TaskScheduler.Current is the
            // default scheduler.
            group.Set("MaxLevel", TaskScheduler.Current.MaximumConcurrencyLevel);

            if (_repositoryClient != null)
            {
                group = _collector["RepositoryClient", "Requests"];

                group.Set("AvailableSlots", _repositoryClient.FreeCount);
                group.Set("Waiting", _repositoryClient.WaitingCount);
                group.Set("Executing", _repositoryClient.ExecutingCount);
            }
        }

        /// <summary>
        /// Describes health metrics to log
        /// </summary>
        /// <remarks>
        /// Culture specification is not required since we want to log values engineered in same same culture anyway
        /// </remarks>
        [SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider")]
        private void Report()
        {
            if (!_log.System.TraceIsActive(TraceLogFacility.HealthReport))
            {
                return; // skip formatting overhead if not logged
            }

            Log("-- HEALTH -------------------------------");

            bool metricsReported = false;
            // Each type and key pair gives one line such as "ThreadPool > Threads : Values[...]".
            // The values, averages and recent averages sections are joined by ", ", and empty
            // sections are left out.
            foreach (var outerKVPair in _collector.Metrics.OrderBy(x => x.Key))
            {
                foreach (var innerKVPair in outerKVPair.Value.OrderBy(x => x.Key))
                {
                    var healthMetrics = innerKVPair.Value;

                    string[] values = healthMetrics.Values.OrderBy(x => x.Key).Select(Show).ToArray();
                    string[] averages = healthMetrics.Averages.OrderBy(x => x.Key).Select(Show).ToArray();
                    string[] recentAverages = healthMetrics.RecentAverages.OrderBy(x => x.Key).Select(Show).ToArray();

                    string message = string.Join(", ",
                        new[]
                        {
                            values.Any() ? "Values[" + string.Join(";", values) + "]" : null,
                            averages.Any() ? "Averages[" + string.Join(";", averages) + "]" : null,
                            recentAverages.Any() ? "RecentAverages[" + string.Join(";", recentAverages) + "]" : null
                        }.Where(str => str != null));

                    // An entry with nothing in any section writes no line.
                    if (!string.IsNullOrEmpty(message))
                    {
                        Log(outerKVPair.Key + " > " + innerKVPair.Key + " : " + message);
                        metricsReported = true;
                    }
                }
            }

            // Shows that a report ran even when nothing has been collected yet.
            if (!metricsReported) Log("(no health metrics registered)");
        }

        /// <summary>
        /// Get described key-value-pair to string
        /// </summary>
        private static string Show<K, V>(System.Collections.Generic.KeyValuePair<K, V> v)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}={1}", v.Key, v.Value);
        }

        /// <summary>
        /// For pairs whose value is a double, overload resolution picks this version over the
        /// generic one, so such values print with two decimals: 1.5 shows as 1.50.
        /// </summary>
        private static string Show<K>(System.Collections.Generic.KeyValuePair<K, double> v)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}={1:F2}", v.Key, v.Value);
        }

        private void Log(string message)
        {
            _log.System.TraceInfo(TraceLogFacility.HealthReport, message);
        }

        /// <summary>
        /// The loop stops at its next check, after at most about one poll plus any read or report
        /// in progress; the thread is not joined.
        /// </summary>
        public void Stop()
        {
            // One need to call Reset to reuse the signal!
            _stop.Signal();
        }
    }
}
