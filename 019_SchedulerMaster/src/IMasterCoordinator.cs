using System.Threading.Tasks;

namespace Scheduler.Master
{
    /// <summary>
    /// Activation, deactivation and shutdown of the master role.
    /// </summary>
    public interface IMasterCoordinator
    {
        Task Activate(bool startup);
        Task Deactivate();
        Task Shutdown();
    }

}
