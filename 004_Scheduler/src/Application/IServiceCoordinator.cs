/*
 * Contract for the coordinator that Application activates last and shuts down.
 */
using System.Threading.Tasks;

namespace Scheduler.Application
{
    public interface IServiceCoordinator
    {
        Task Activate();
        Task Shutdown();
    }
}
