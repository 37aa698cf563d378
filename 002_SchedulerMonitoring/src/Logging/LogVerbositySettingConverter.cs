/*
 * Turns the service's per-facility verbosity settings into a map from logging Facility to
 * QSLogLevel. Convert walks every member of the Facility enum and picks the matching settings
 * property for each one. It then translates that value with one of two static mappers. Facilities
 * that have no setting produce a warning and get no entry in the map. Values the mappers do not
 * recognise fall back to Info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging
{
    public class LogVerbositySettingConverter : ILogVerbositySettingConverter
    {
        /// <summary>
        /// The declaring type is read once through reflection when the class is first used, so the
        /// logger below is named after this class.
        /// </summary>
        private static readonly Type _declaringType = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _log;

        public LogVerbositySettingConverter(IQSLogManager logManager)
        {
            // The converter's own warnings go to the SchedulerManager facility.
            _log = logManager.GetLogger(Facility.SchedulerManager, _declaringType);
        }

        /// <summary>
        /// Builds a fresh dictionary on each call, with at most one entry per Facility value
        /// visited. The result depends only on the settings object passed in.
        /// </summary>
        public Dictionary<Facility, QSLogLevel> Convert(SchedulerServiceSettingsLogVerbosity verbositySetting)
        {
            var verbosities = new Dictionary<Facility, QSLogLevel>();
            // Enum.GetValues yields every declared Facility member, so adding a member to the enum
            // makes it reach this switch without any change here.
            foreach (var facility in Enum.GetValues(typeof(Facility)).Cast<Facility>())
            {
                QSLogLevel verbosity;
                switch (facility)
                {
                    case Facility.Application:
                        verbosity = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityApplication);
                        break;
                    case Facility.Audit:
                        verbosity = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityAudit);
                        break;
                    case Facility.Performance:
                        verbosity = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityPerformance);
                        break;
                    case Facility.Security:
                        verbosity = ConvertLogVerbositySettingValue(verbositySetting.LogVerbositySecurity);
                        break;
                    case Facility.SchedulerManager:
                        verbosity = ConvertLogVerbositySettingValue(verbositySetting.LogVerbositySystem);
                        break;
                    case Facility.TaskExecution:
                        verbosity = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityTaskExecution);
                        break;
                    case Facility.ProductionLogTaskActivity:
                        // The two production-log facilities take the audit-activity enum.
                        verbosity = ConvertProductionLogVerbositySettingValue(verbositySetting.LogVerbosityAuditActivity);
                        break;
                    case Facility.ProductionLogTaskOperation:
                        verbosity = ConvertProductionLogVerbositySettingValue(verbositySetting.LogVerbosityAuditSecurity);
                        break;
                    case Facility.Service:
                        verbosity = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityService);
                        break;
                    // Unmapped facilities are skipped through continue, not given a default level.
                    // Callers must therefore expect keys to be missing from the result, for
                    // example an entry for Facility.SchedulerMonitoringService.
                    default:
                        _log.Warn("There is no setting for the log facility " + facility + ". It could be applicable to this service");
                        continue;
                }
                verbosities.Add(facility, verbosity);
            }
            return verbosities;
        }

        /// <summary>
        /// Maps each service verbosity value to the QSLogLevel of the same name.
        /// </summary>
        private static QSLogLevel ConvertLogVerbositySettingValue(LogVerbosityServiceEnum logVerbositySetting)
        {
            switch (logVerbositySetting)
            {
                case LogVerbosityServiceEnum.Off:
                    return QSLogLevel.Off;
                case LogVerbosityServiceEnum.Fatal:
                    return QSLogLevel.Fatal;
                case LogVerbosityServiceEnum.Error:
                    return QSLogLevel.Error;
                case LogVerbosityServiceEnum.Warning:
                    return QSLogLevel.Warning;
                case LogVerbosityServiceEnum.Info:
                    return QSLogLevel.Info;
                case LogVerbosityServiceEnum.Debug:
                    return QSLogLevel.Debug;
            }
            // Any value not listed above, such as a number cast into the enum, ends here and is
            // treated as Info.
            return QSLogLevel.Info;
        }

        /// <summary>
        /// Only Off, Basic and Extended are mapped for this setting; anything else falls back to Info.
        /// </summary>
        private static QSLogLevel ConvertProductionLogVerbositySettingValue(LogVerbosityAuditActivityEnum logVerbositySetting)
        {
            switch (logVerbositySetting)
            {
                case LogVerbosityAuditActivityEnum.Off:
                    return QSLogLevel.Off;
                case LogVerbosityAuditActivityEnum.Basic:
                    return QSLogLevel.Info;
                // Extended is the most detailed production-log setting and maps to Debug. Basic
                // maps to Info, so Basic matches the fallback result.
                case LogVerbosityAuditActivityEnum.Extended:
                    return QSLogLevel.Debug;
            }
            return QSLogLevel.Info;
        }
    }
}
