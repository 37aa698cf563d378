/*
 * Sends engine JSON-RPC requests over the inherited RpcConnection and times each one. Every public
 * call runs through Measure, which opens a Measurement in the health metrics for this SDK's type
 * and method key. The Measurement closes when the awaited request finishes, whether it succeeds or
 * throws. Responses are deserialized from a named result field, and CancelReload is the one
 * blocking method, waiting through AwaitResponseTask.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.JsonRpc;
using Scheduler.EngineWrapper.Model;
using Scheduler.Monitoring.Health;

namespace Scheduler.EngineWrapper
{
    internal partial class EngineSDK : RpcConnection, IEngineSDK
    {
        private readonly IHealthCollector _healthCollector;
        private readonly string _type;

        public EngineSDK(IHealthCollector healthCollector, ILocation location, ISession session, string type)
            : base(location, session)
        {
            _healthCollector = healthCollector;
            _type = type;
        }
        /// <summary>
        /// Most calls read the result from the qReturn field; reload and progress read qResult and
        /// qProgressData instead.
        /// </summary>
        private T Deserialize<T>(Response response)
        {
            return Deserialize<T>(response, "qReturn");
        }

        private void AwaitResponse(Task task)
        {
            AwaitResponseTask(task);
        }

        /// <summary>
        /// Waits up to the connection's Timeout while observing its CancellationToken. A faulted
        /// task's AggregateException is flattened and its first inner exception rethrown. A wait
        /// that returns false throws OperationCanceledException if the token was cancelled,
        /// otherwise TimeoutException.
        /// </summary>
        private T AwaitResponseTask<T>(T task) where T : Task
        {
            try
            {
                if (task.Wait(Timeout, CancellationToken))
                    return task;
            }
            catch (AggregateException e)
            {
                throw e.Flatten().InnerException;
            }
            CancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException("Method timed out");
        }

        public Task<bool> IsAlive()
        {
            // Measured twice, once as IsAlive and once as the nested GetQTProduct. Returns true
            // only for a non-empty product string; a failed request faults the task instead of
            // returning false.
            return Measure("IsAlive", async () =>
            {
                var result = await GetQTProductAsync();
                return !string.IsNullOrEmpty(result);
            });
        }

        public Task<string> GetQTProductAsync()
        {
            return Measure("GetQTProduct",
                () => SendAsync<string>(new Request(-1, "QTProduct", null), Deserialize<string>));
        }

        public Task<IQixObject> OpenAppAsync(string appId, string userName = "", string password = "", string serial = "", bool noData = false)
        {
            // ClearAll, DoReloadEx and DoSave are sent against a caller-given object handle, while
            // QTProduct, OpenDoc, CancelReload and GetProgress use -1.
            return Measure("OpenApp",
                () => SendAsync<IQixObject>(new Request(-1, "OpenDoc", null, appId, userName, password, serial, noData),
                    DeserializeQixObject));
        }

        public Task ClearAllAsync(int handle, bool lockedAlso = false, string stateName = null)
        {
            return Measure("ClearAll", () => SendAsync(new Request(handle, "ClearAll", null, lockedAlso, stateName)));
        }

        public Task<ReloadResult> ReloadAsync(int handle, AsyncHandle asyncHandle, ReloadParams reloadParams)
        {
            // The AsyncHandle is attached to the request, so GetProgressAsync can later ask about
            // this reload through Request.GetRequestId of the same handle.
            return Measure("Reload",
                () => SendAsync(new Request(asyncHandle, handle, "DoReloadEx", null, reloadParams),
                    response => Deserialize<ReloadResult>(response, "qResult")));
        }

        public Task SaveAsync(int handle, string fileName)
        {
            return Measure("Save", () => SendAsync(new Request(handle, "DoSave", null, fileName)));
        }

        public void CancelReload()
        {
            // Blocks the calling thread until the cancel request answers, times out or is
            // cancelled.
            AwaitResponse(CancelReloadAsync());
        }

        public Task CancelReloadAsync()
        {
            return Measure("Cancel", () => SendAsync(new Request(-1, "CancelReload", null)));
        }

        public Task<ProgressData> GetProgressAsync(AsyncHandle asyncHandle)
        {
            return Measure("GetProgress", () =>
                SendAsync(new Request(-1, "GetProgress", null, Request.GetRequestId(asyncHandle)),
                    response => Deserialize<ProgressData>(response, "qProgressData")));
        }

        private async Task Measure(string key, Func<Task> action)
        {
            // The bucket is keyed by this SDK's type and the method key, so each method is tracked
            // separately per type.
            using (Measurement.Begin(_healthCollector[_type, key]))
            {
                await action();
            }
        }

        private async Task<T> Measure<T>(string key, Func<Task<T>> action)
        {
            using (Measurement.Begin(_healthCollector[_type, key]))
            {
                return await action();
            }
        }
    }

    internal class Measurement : IDisposable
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
            healthMetrics.Increment("OngoingCalls", 1);
            return new Measurement(healthMetrics, Stopwatch.StartNew());
        }

        public void End()
        {
            // Elapsed time is taken once so every statistic records the same value; the decrement
            // balances Begin's increment of OngoingCalls.
            var elapsedMilliseconds = Stopwatch.ElapsedMilliseconds;
            HealthMetrics.Decrement("OngoingCalls", 1);
            HealthMetrics.Increment("CallCount", 1);
            HealthMetrics.AppendAverage("Duration", elapsedMilliseconds);
            HealthMetrics.SetMax("MaxDuration", elapsedMilliseconds);
            HealthMetrics.SetMin("MinDuration", elapsedMilliseconds);
            HealthMetrics.Set("LastDuration", elapsedMilliseconds);
        }

        public void Dispose()
        {
            End();
        }
    }
}
