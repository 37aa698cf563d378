/*
 * Grants everything without any remote call: IsAuthorized always returns true, and both Filter
 * overloads hand back their input unchanged in completed tasks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppDistributionService.Authorization.Filters;
using AppDistributionService.Model;

namespace AppDistributionService.Authorization
{
    public class PassThroughAuthorizationService : IAuthorizationService
    {
        public Task<bool> IsAuthorized(AppDistributionStatus status, EntityOperation operation, FilterType filterType) => Task.FromResult(true);

        /// <summary>
        /// AsEnumerable returns the same list instance, so an empty or null list comes back exactly
        /// as given.
        /// </summary>
        public Task<IEnumerable<AppDistributionStatus>> Filter(List<AppDistributionStatus> statuses, FilterType filterType) =>
            Task.FromResult(statuses.AsEnumerable());

        public Task<AppDistributionStatus> Filter(AppDistributionStatus status, FilterType filterType) => Task.FromResult(status);
    }
}
