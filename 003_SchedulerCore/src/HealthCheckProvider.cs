/*
 * Holds the scheduler's service state and turns it into a health result. Other code sets
 * SchedulerServiceState; Execute then returns normally, for an OK status, only when the state is
 * Running, and otherwise throws a ServiceUnavailable backend exception. Reads and writes go
 * through one lock, so callers on different threads never interleave on the state.
 */
using System.Diagnostics.CodeAnalysis;
using Garvovex.Sense.Common.Communication.Server;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;
using System.Net;

namespace Scheduler.Core
{
    public class HealthCheckProvider : Loggable, IHealthCheckProvider
    {
        /// <summary>
        /// Until the setter first runs, this holds the enum's default value, and Execute fails
        /// unless that value is Running.
        /// </summary>
        private ServiceStateEnum _serviceState;
        private readonly object _lock = new object();

        public HealthCheckProvider(IQSLogManager logManager) : base(Facility.Webservices, logManager)
        {
        }

        public ServiceStateEnum SchedulerServiceState
        {
            get
            {
                lock (_lock)
                {
                    return _serviceState;
                }
            }
            set
            {
                lock (_lock)
                {
                    _serviceState = value;
                }
            }
        }

        public void Execute()
        {
            // Every state other than Running fails.
            if (SchedulerServiceState != ServiceStateEnum.Running)
            {
                Log.Debug($"Service state for Scheduler is  {SchedulerServiceState}. HealthCheck set to status code {HttpStatusCode.ServiceUnavailable}");
                throw BackendException.Status(HttpStatusCode.ServiceUnavailable);
            }

            Log.Debug($"HealthCheck of Scheduler reported no issues. HealthCheck set to status code {HttpStatusCode.OK}");
        }
    }
}
