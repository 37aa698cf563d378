/*
 * Declares a connection that hands out a REST client asynchronously and is activated
 * asynchronously but deactivated synchronously.
 */
using System.Threading.Tasks;

using Scheduler.Communication.Util;

namespace Scheduler.Communication.Wrapper.Repository
{
    public interface IRepositoryConnection
    {
        Task<ITaskRestClient> GetClient();

        Task Activate();

        void Deactivate();
    }
}
