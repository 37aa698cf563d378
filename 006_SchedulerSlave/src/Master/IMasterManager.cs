/*
 * Connection to the master scheduler. Client can be null, and callers check for that before use.
 */
using System;
using Scheduler.Communication.Wrapper.Master;

namespace Scheduler.Slave.Master
{
    public interface IMasterManager
    {
        void SettingsUpdated(String masterSchedulerHostName, Guid? localSchedulerId);

        void Activate();

        void Deactivate();

        IMasterClient Client { get; }

        void Dispose();

        void SetExecutionCount(int executionCount);
    }
}
