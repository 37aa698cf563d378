/*
 * Writes audit entries for a use case, with every other detail optional. Also records changes to
 * scheduler or engine service settings together with a message.
 */
using System;
using Garvovex.Sense.Common.Logging;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface IAuditLog
    {
        void Log(UseCase useCase, Guid? packageId = null,
            string context = null, IUserInfo user = null, string message = null, string commandSignature = null,
            int resultCode = 0, string errorMessage = null, Exception exception = null, string objectId = null,
            string objectName = null); 

        void LogSettingsChange(string message, SchedulerServiceSettings settings);

        void LogSettingsChange(string message, EngineServiceSettings settings);
           
        }
}
