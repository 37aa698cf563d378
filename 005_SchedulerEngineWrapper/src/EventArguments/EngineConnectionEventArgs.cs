/*
 * Event data that pairs an EngineConnectionInfo with one of the seven EngineConnectionInfoStatus
 * values. Both properties are set once in the constructor and have private setters, so receivers
 * can read them but not change them.
 */
using System;

namespace Scheduler.EngineWrapper.EventArguments
{
    public class EngineConnectionEventArgs : EventArgs
    {
        public EngineConnectionInfo ConnectionInfo { get; private set; }

        public EngineConnectionInfoStatus Status { get; private set; }

        public EngineConnectionEventArgs(EngineConnectionInfo connectionInfo, EngineConnectionInfoStatus status)
        {
            this.ConnectionInfo = connectionInfo;
            this.Status = status;
        }
    }
}

namespace Scheduler.EngineWrapper
{
    public enum EngineConnectionInfoStatus
    {
        New,
        Queued,
        Active,
        Released,
        FailedOpeningEngineConnection,
        TimedOut,
        AbortedInQueue,
    }
}
