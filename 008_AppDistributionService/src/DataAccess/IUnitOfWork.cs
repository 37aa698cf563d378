/*
 * Groups the AppDistributionStatus repository with an asynchronous SaveChangesAsync call, and is
 * IDisposable.
 */
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AppDistributionService.Model;

namespace AppDistributionService.DataAccess
{
    public interface IUnitOfWork : IDisposable
    {
        IRepository<AppDistributionStatus> AppDistributionStatus { get; }

        Task SaveChangesAsync();
    }
}
