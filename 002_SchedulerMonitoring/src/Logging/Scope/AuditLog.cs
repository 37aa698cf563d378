/*
 * Writes audit-activity entries enriched with whatever task, app, service and session context the
 * owning scope supplies. Log collects that context at call time through the supplier source. It
 * derives an object id and name and picks the user. It then forwards a single call to the log
 * master. The two LogSettingsChange overloads adapt a settings object to Log.
 */
using System;
using System.Globalization;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging.Scope
{
    public class AuditLog : IAuditLog
    {
        private readonly ILogSource _logSource;

        private readonly Type _type;

        private readonly IInfoSupplierSource _infoSupplierSource;

        public AuditLog(
            ILogSource logSource,
            Type type,
            IInfoSupplierSource infoSupplierSource)
        {
            _logSource = logSource;
            _type = type;
            _infoSupplierSource = infoSupplierSource;
        }

        /// <summary>
        /// Each call reads the suppliers again, so the entry reflects the scope's context at the
        /// moment of logging.
        /// </summary>
        public void Log(
            UseCase useCase,
            Guid? packageId = null,
            string context = null,
            IUserInfo user = null,
            string message = null,
            string commandSignature = null,
            int resultCode = 0,
            string errorMessage = null,
            Exception exception = null,
            string objectId = null,
            string objectName = null)
        {
            Guid taskId;
            string taskName;
            // A null source or a missing supplier leaves the task as Guid.Empty with a null name.
            var taskInfoSupplier = _infoSupplierSource?.TaskInfoSupplier;
            if (taskInfoSupplier != null)
            {
                taskInfoSupplier.SupplyTaskInfo(out taskId, out taskName);
            }
            else
            {
                taskId = Guid.Empty;
                taskName = null;
            }

            Guid appId;
            string appName;
            var appInfoSupplier = _infoSupplierSource?.AppInfoSupplier;
            if (appInfoSupplier != null)
            {
                appInfoSupplier.SupplyAppInfo(out appId, out appName);
            }
            else
            {
                appId = Guid.Empty;
                appName = null;
            }

            // A service supplier takes priority and overwrites any objectId or objectName the
            // caller passed.
            var serviceInfoSupplier = _infoSupplierSource?.ServiceInfoSupplier;
            if (serviceInfoSupplier != null)
            {
                Guid serviceId;
                string serviceName;
                serviceInfoSupplier.SupplyServiceInfo(out serviceId, out serviceName);
                objectId = serviceId.ToString();
                objectName = serviceName;
            }
            else
            {
                // Derivation happens only when the caller supplied neither value. Supplying just
                // one of them keeps the other as given, even if it is null.
                if (objectId == null && objectName == null)
                {
                    // With no task, the app is the object. If both are absent, the id and name
                    // stay null.
                    if (taskId == Guid.Empty)
                    {
                        objectId = appId == Guid.Empty ? null : appId.ToString();
                        objectName = appName;
                    }
                    else
                    {
                        if (appId == Guid.Empty)
                        {
                            objectId = taskId == Guid.Empty ? null : taskId.ToString();
                            objectName = taskName;
                        }
                        else
                        {
                            // With both task and app present, the values are joined with a pipe.
                            // For example, task ids T and A give "T|A", and names Backup and Sales
                            // give "Backup|Sales".
                            objectId = string.Format(CultureInfo.InvariantCulture, "{0}|{1}", taskId, appId);
                            objectName = string.Format(CultureInfo.InvariantCulture, "{0}|{1}", taskName, appName);
                        }
                    }
                }
            }

            var executionId = Guid.Empty;
            IUserInfo userFromSession = null;

            var sessionInfoSupplier = _infoSupplierSource?.SessionInfoSupplier;
            if (sessionInfoSupplier != null)
            {
                TaskExecutionStatus? status;
                DateTime? startTime;
                DateTime? stopTime;
                double? duration;
                string failureReason;
                sessionInfoSupplier.SupplySessionInfo(out executionId, out userFromSession, out status, out startTime,
                    out stopTime, out duration, out failureReason);
            }

            // An explicitly passed user wins over the session user.
            user = user ?? userFromSession;

            // Result code OK gives "Success". Any other code gives the error message, or "Failed"
            // when that message is empty.
            var outcome = resultCode == LogConstants.OK
                ? "Success"
                : GetErrorMessage(errorMessage);

            // Without any user, the entry uses the id fields of UserInfo.Empty.
            var userDirectory = user == null
                ? UserInfo.Empty.UserDirectory
                : user.UserDirectory;
            var userId = user == null
                ? UserInfo.Empty.UserId
                : user.UserId;

            // Empty execution or package ids become empty strings. The flag argument is true
            // whenever resultCode differs from OK, and it is passed together with
            // QSLogLevel.Error.
            _logSource.LogMaster.AddAuditActivityLogging(
                _logSource.LogManager,
                _type,
                userDirectory,
                userId,
                "Not available", // client host
                executionId == Guid.Empty ? string.Empty : executionId.ToString(),
                packageId == null || packageId == Guid.Empty ? string.Empty : packageId.ToString(),
                string.Empty, // service
                objectId,
                objectName,
                commandSignature,
                context,
                useCase,
                resultCode,
                outcome,
                message,
                exception,
                resultCode != LogConstants.OK,
                QSLogLevel.Error);
        }

        /// <summary>
        /// Returns the caller's message unless it is null or empty, in which case it returns
        /// "Failed".
        /// </summary>
        private string GetErrorMessage(string incoming)
        {
            string outgoing = "Failed";

            if (!string.IsNullOrEmpty(incoming))
            {
                outgoing = incoming;
            }

            return outgoing;
        }

        /// <summary>
        /// The user is built from ModifiedByUserName, and the object name is the runtime type name.
        /// With null settings, user, id and name are all null, so the supplier-based derivation in
        /// Log fills them.
        /// </summary>
        public void LogSettingsChange(string message, SchedulerServiceSettings settings)
        {
            IUserInfo user = (settings == null) ? null : new UserInfo(settings.ModifiedByUserName);

            Log(
                UseCase.UpdateSlaveSettings,
                context: "Update slave settings",
                user: user,
                message: message,
                objectId: (settings?.ID.ToString()),
                objectName: settings?.GetType().Name);
        }

        /// <summary>
        /// Does the same as the overload above, for engine settings.
        /// </summary>
        public void LogSettingsChange(string message, EngineServiceSettings settings)
        {
            IUserInfo user = (settings == null) ? null : new UserInfo(settings.ModifiedByUserName);

            Log(
                UseCase.UpdateSlaveSettings,
                context: "Update slave settings",
                user: user,
                message: message,
                objectId: (settings?.ID.ToString()),
                objectName: settings?.GetType().Name);
        }
    }
}
