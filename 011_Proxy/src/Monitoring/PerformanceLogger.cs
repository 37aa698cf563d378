/*
 * A one-minute timer refreshes the thread and handle counters from the current process, then logs
 * all counters; Start replaces any running timer and Stop ends it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Proxy.Util;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Logging;

namespace Proxy.Monitoring
{
    /// <summary>
    /// While started, writes the proxy's counters to the performance log once a minute, after
    /// refreshing the process's thread and handle counts.
    /// </summary>
    [IoCSingleton]
    public class PerformanceLogger : IPerformanceLogger
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
        private readonly IPerformanceInfo _performanceInfo;
        private readonly IQSLog _performanceLog;
        private Timer _timer;

        public PerformanceLogger(IPerformanceInfo performanceInfo, IQSLogManager logManager)
        {
            _performanceInfo = performanceInfo;
            _performanceLog = logManager.GetLogger(Facility.PerformanceToolManager, GetType());
        }

        public void Start()
        {
            // Stopping first means a second Start replaces the timer instead of leaving two
            // running.
            Stop();
            // The first tick comes one interval after Start, not at once.
            _timer = new Timer(_ => Log(), null, Interval, Interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Log()
        {
            try
            {
                // Process holds an OS handle, so it is disposed right after the two counts are
                // read.
                using (var process = Process.GetCurrentProcess())
                {
                    // SetCounter, not increments, since these are absolute readings; the pool
                    // still gets the change as a delta.
                    _performanceInfo.SetCounter(ProxyPerformanceCounter.WorkerThreads, process.Threads.Count);
                    _performanceInfo.SetCounter(ProxyPerformanceCounter.HandleCount, process.HandleCount);
                }
                _performanceLog.Info(new PerformanceLogData(_performanceInfo), "Performance counters");
            }
            catch (Exception ex)
            {
                // An exception leaving a timer callback would end the process, so it is logged and
                // the next tick tries again.
                _performanceLog.Warn("Performance logging failed", ex);
            }
        }
    }
}
