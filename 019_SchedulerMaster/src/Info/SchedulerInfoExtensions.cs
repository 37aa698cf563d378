/*
 * Reads the service's engine timeout setting as minutes, using one minute when the setting is zero
 * or negative.
 */
using System;
using Scheduler.Domain.Model;

namespace Scheduler.Master.Info
{
    public static class SchedulerInfoExtensions
    {
        public static TimeSpan GetEngineTimeout(this SchedulerService service)
        {
            return TimeSpan.FromMinutes(service.Settings.EngineTimeout <= 0 ? 1 : service.Settings.EngineTimeout);
        }
    }
}
