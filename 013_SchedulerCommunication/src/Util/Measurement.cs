/*
 * Records one call in HealthMetrics. Begin increments OngoingCalls and starts a stopwatch. End
 * decrements OngoingCalls and counts the call, then stores the elapsed milliseconds as the
 * average, maximum, minimum and last duration. End should run once for each Begin, whether
 * directly, through Dispose or through the callback wrappers, because calling it twice counts the
 * call twice.
 */
using System;
using System.Diagnostics;
using Scheduler.Monitoring.Health;

namespace Scheduler.Communication.Util
{
    class Measurement: IDisposable
    {
        public Measurement(HealthMetrics healthMetrics, Stopwatch stopwatch)
        {
            HealthMetrics = healthMetrics;
            Stopwatch = stopwatch;
        }

        public HealthMetrics HealthMetrics { get; }
        public Stopwatch Stopwatch { get; }

        public static Measurement Begin(HealthMetrics healthMetrics)
        {
            healthMetrics.Increment("OngoingCalls", value: 1);
            return new Measurement(healthMetrics, Stopwatch.StartNew());
        }

        public void End()
        {
            // The elapsed time is read before the metric updates, so their cost is not part of the
            // duration.
            var duration = Stopwatch.ElapsedMilliseconds;
            HealthMetrics.Decrement("OngoingCalls", value: 1);
            HealthMetrics.Increment("CallCount", value: 1);
            HealthMetrics.AppendAverage("Duration", value: duration);
            HealthMetrics.SetMax("MaxDuration", value: duration);
            HealthMetrics.SetMin("MinDuration", value: duration);
            HealthMetrics.Set("LastDuration", value: duration);
        }

        public void Dispose()
        {
            End();
        }
    }
}
