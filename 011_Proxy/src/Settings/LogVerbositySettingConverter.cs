/*
 * Turns a service's log verbosity settings object into a map from log facility to log level.
 * Convert walks the values of the Facility enum and picks the matching property of the settings
 * for each one. It translates that property with one of two static helpers: one for the general
 * Debug-to-Off scale, and one for the audit activity and audit security scale of Extended, Basic
 * and Off. Facilities that have no case are left out of the map. Both helpers fall back to Info
 * for any value they do not list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Proxy.Domain.Model;
using Garvovex.Sense.Logging;

namespace Proxy.Settings
{
    public class LogVerbositySettingConverter : ILogVerbositySettingConverter
    {
        private readonly IQSLog _log;
        /// <summary>
        /// Resolved once per type through reflection and passed as the source type when the logger
        /// is created.
        /// </summary>
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        public LogVerbositySettingConverter(IQSLogManager logManager)
        {
            _log = logManager.GetLogger(Facility.System, _declaringType);
        }

        public Dictionary<Facility, QSLogLevel> Convert(ProxyServiceSettingsLogVerbosity verbositySetting)
        {
            Dictionary<Facility, QSLogLevel> settingsMap = new Dictionary<Facility, QSLogLevel>();
            // Enum.GetValues returns the enum's defined members, so the loop visits each facility
            // in the enum's declared values.
            IEnumerable<Facility> logFacilities = Enum.GetValues(typeof(Facility)).Cast<Facility>();
            foreach (var logFacility in logFacilities)
            {
                QSLogLevel logLevel;
                switch (logFacility)
                {
                    case Facility.Audit:
                        logLevel = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityAudit);
                        break;
                    case Facility.Performance:
                        logLevel = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityPerformance);
                        break;
                    case Facility.Security:
                        logLevel = ConvertLogVerbositySettingValue(verbositySetting.LogVerbositySecurity);
                        break;
                    case Facility.System:
                        logLevel = ConvertLogVerbositySettingValue(verbositySetting.LogVerbositySystem);
                        break;
                    case Facility.ServiceActivity:
                        // These two facilities read the audit activity and audit security settings
                        // and use the three-level translator, so Extended becomes Debug and Basic
                        // becomes Info.
                        logLevel = ConvertProductionLogVerbositySettingValue(verbositySetting.LogVerbosityAuditActivity);
                        break;
                    case Facility.ServiceSecurity:
                        logLevel = ConvertProductionLogVerbositySettingValue(verbositySetting.LogVerbosityAuditSecurity);
                        break;
                    case Facility.Service:
                        logLevel = ConvertLogVerbositySettingValue(verbositySetting.LogVerbosityService);
                        break;
                    default:
                        if (!Enum.IsDefined(typeof(Facility), logFacility))
                        {
                            _log.Warn("There is no setting for the log facility " + logFacility + ". It could be applicable to this service");
                        }
                        // A facility with no case skips the Add below, so it has no entry in the
                        // returned map and callers must not assume every facility is present.
                        continue;
                }
                settingsMap.Add(logFacility, logLevel);
            }
            return settingsMap;
        }

        private static QSLogLevel ConvertLogVerbositySettingValue(LogVerbosityServiceEnum logVerbositySetting)
        {
            switch (logVerbositySetting)
            {
                case LogVerbosityServiceEnum.Debug: return QSLogLevel.Debug;
                case LogVerbosityServiceEnum.Info: return QSLogLevel.Info;
                case LogVerbosityServiceEnum.Warning: return QSLogLevel.Warn;
                case LogVerbosityServiceEnum.Error: return QSLogLevel.Error;
                case LogVerbosityServiceEnum.Fatal: return QSLogLevel.Fatal;
                case LogVerbosityServiceEnum.Off: return QSLogLevel.Off;
                // Any value not listed, such as an integer cast to the enum outside its members,
                // maps to Info rather than throwing.
                default: return QSLogLevel.Info;
            }
        }

        private static QSLogLevel ConvertProductionLogVerbositySettingValue(LogVerbosityAuditActivityEnum logVerbositySetting)
        {
            switch (logVerbositySetting)
            {
                case LogVerbosityAuditActivityEnum.Extended: return QSLogLevel.Debug;
                case LogVerbosityAuditActivityEnum.Basic: return QSLogLevel.Info;
                case LogVerbosityAuditActivityEnum.Off: return QSLogLevel.Off;
                // Same fallback as the general translator: an unlisted value becomes Info.
                default: return QSLogLevel.Info;
            }
        }
    }
}
