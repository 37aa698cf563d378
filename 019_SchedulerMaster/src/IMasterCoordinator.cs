/*
 * Lifecycle contract for the master, where Activate is told whether it runs at startup.
 */
using System.Threading.Tasks;

namespace Scheduler.Master
{
    public interface IMasterCoordinator
    {
        System.Threading.Tasks.Task Activate(bool startup);
        System.Threading.Tasks.Task Deactivate();
        System.Threading.Tasks.Task Shutdown();
    }

}
