/*
 * Contract for starting and shutting down the scheduler application.
 */
using System.Threading.Tasks;

namespace Scheduler.Application
{
    public interface IApplication
    {
        Task Start();
        Task Shutdown();
    }
}
