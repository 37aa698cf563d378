/*
 * Maps one scheduler verbosity setting to a log level for each logging facility.
 */
using System.Collections.Generic;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging
{
    public interface ILogVerbositySettingConverter
    {
        Dictionary<Facility, QSLogLevel> Convert(SchedulerServiceSettingsLogVerbosity verbositySetting);
    }
}
