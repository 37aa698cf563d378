/*
 * Contract for checking access to distributions. IsAuthorized answers for one operation on one
 * status, and the two Filter overloads narrow a list or a single status by the chosen filter type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AppDistributionService.Authorization.Filters;
using AppDistributionService.Model;

namespace AppDistributionService.Authorization
{
    public interface IAuthorizationService
    {
        Task<bool> IsAuthorized(AppDistributionStatus status, EntityOperation operation, FilterType filterType);

        Task<IEnumerable<AppDistributionStatus>> Filter(List<AppDistributionStatus> statuses, FilterType filterType);

        Task<AppDistributionStatus> Filter(AppDistributionStatus status, FilterType filterType);
    }
}
