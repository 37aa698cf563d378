/*
 * Writes a service log entry for a use case; ServiceLog fills in object and user details left null
 * from its info suppliers.
 */
using System;
using Garvovex.Sense.Common.Logging;
using Scheduler.Domain.Model;

namespace Scheduler.Monitoring.Logging.Scope
{
    public interface IServiceLog
    {
        void Log(UseCase useCase, string message = null,
            string context = null, string objectId = null, string objectName = null, IUserInfo user = null, int resultCode = 0,
            string errorMessage = null, Exception exception = null);

       }
}
