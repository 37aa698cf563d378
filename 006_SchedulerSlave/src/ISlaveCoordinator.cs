/*
 * Asynchronous slave lifecycle: activate with a startup flag, deactivate, shut down.
 */
using System.Threading.Tasks;

namespace Scheduler.Slave
{
    public interface ISlaveCoordinator
    {
        Task Activate(bool startup);

        Task Deactivate();

        Task Shutdown();
    }
}
