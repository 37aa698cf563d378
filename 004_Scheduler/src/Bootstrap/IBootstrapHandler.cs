/*
 * Contract for bootstrapping in a given BootstrapMode.
 */
using Scheduler.Core;

namespace Scheduler.Bootstrap
{
    public interface IBootstrapHandler
    {
        void Bootstrap(BootstrapMode mode);
    }
}
