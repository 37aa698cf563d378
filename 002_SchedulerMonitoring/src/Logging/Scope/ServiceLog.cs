/*
 * Writes service log entries through the log source's log master, filling in details the caller
 * left out from the info suppliers given at construction. Log first derives an object id and name,
 * then picks the user. It then sends one of two entry shapes, a short one when no user is known
 * and a full one otherwise.
 */
using System;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging.Scope
{
    public class ServiceLog : IServiceLog
    {
       
        private readonly ILogSource _logSource;
        private readonly Type _type;
       
        private readonly IInfoSupplierSource _infoSupplierSource;

        public ServiceLog(ILogSource logSource, Type type, IInfoSupplierSource infoSupplierSource)
        {
            _logSource = logSource;
            _type = type;
            _infoSupplierSource = infoSupplierSource;

        }

        public void Log(UseCase useCase, string message = null, string context = null, string objectId = null, string objectName = null, IUserInfo user = null, int resultCode = 0,
            string errorMessage = null, System.Exception exception = null)
        {
            // Object details from the caller are kept; they are derived only when both id and name
            // are null.
            if (objectId == null && objectName == null)
            {
                //If services need to check for objet on individual log classes then it should be injected to that supller class.
                if (_infoSupplierSource?.ServiceInfoSupplier != null)
                {
                    // A service supplier takes precedence over the task and app suppliers.
                    _infoSupplierSource.ServiceInfoSupplier.SupplyServiceInfo(out var serviceID, out var serviceName);
                    objectId = serviceID.ToString();
                    objectName = serviceName;
                }
                else
                {
                    var taskID = Guid.Empty;
                    string taskName = null;

                    var appId = Guid.Empty;
                    string appName = null;

                    // A missing supplier leaves the empty Guid and null name set just above, and
                    // the checks below read that as "not supplied".
                    _infoSupplierSource?.TaskInfoSupplier?.SupplyTaskInfo(out taskID, out taskName);
                    _infoSupplierSource?.AppInfoSupplier?.SupplyAppInfo(out appId, out appName);

                    if (taskID == Guid.Empty)
                    {
                        objectId = appId == Guid.Empty ? null : appId.ToString();
                        objectName = appName;
                    }
                    else
                    {
                        if (appId == Guid.Empty)
                        {
                            objectId = taskID.ToString();
                            objectName = taskName;
                        }
                        else
                        {
                            // With both ids present the parts are joined by a pipe, task first:
                            // task T and app A give the id "T|A" and the name "taskName|appName".
                            objectId = $"{taskID}|{appId}";
                            objectName = $"{taskName}|{appName}";
                        }
                    }
                }
            }
            
            var sessionUser = default(IUserInfo);
         
            // Only the session user is taken and the other outputs are discarded; sessionUser
            // stays null when there is no session supplier.
            _infoSupplierSource?.SessionInfoSupplier?.SupplySessionInfo(out _, out sessionUser, out _, out _, out _, out _, out _);
         
            // A user passed in explicitly takes precedence over the session user.
            user = user ?? sessionUser;

            // With no user, or an empty one, the shorter overload is used. It carries no user or
            // object fields, so the object id and name derived above are not written.
            if (user is null || user.IsEmpty)
            {
                var simpleMessage = resultCode == LogConstants.OK ? "Success" : GetErrorMessage(errorMessage);
                
                _logSource.LogMaster.AddServiceLogging(_logSource.LogManager, _type,
                    resultCode == LogConstants.OK ? QSLogLevel.Info : QSLogLevel.Error, null, null, null, context,
                    useCase, resultCode, simpleMessage, message, exception);
                return;
            }

            var statusMessage = resultCode == LogConstants.OK ? "Success" : GetErrorMessage(errorMessage);
            // The entry carries the user directory and id, a fixed "Not available" in the next
            // field, and the derived object id and name.
            _logSource.LogMaster.AddServiceLogging(_logSource.LogManager, _type,
                resultCode == LogConstants.OK ? QSLogLevel.Info : QSLogLevel.Error, user.UserDirectory, user.UserId, "Not available", null,
                null, null, objectId, objectName, null, context, useCase, resultCode, statusMessage, message,
                exception);
        }
		
	  
	   /// <summary>
	   /// Returns the caller's error text, or "Failed" when that text is null or empty.
	   /// </summary>
	   private string GetErrorMessage(string incoming)
        {
            var errorMessage = "Failed";
            if (!String.IsNullOrEmpty(incoming))
            {
                errorMessage = incoming;
            }

            return errorMessage;
        }

    }
}
