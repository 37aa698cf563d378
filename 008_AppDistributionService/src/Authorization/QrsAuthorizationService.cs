/*
 * Checks a caller's rights on distributions by asking the rules service through IQrsRestClient.
 * Each public method turns statuses into resource items through the IFilter chosen by GetFilter
 * and names the privilege it wants. It then copies the caller's x-garvovex headers onto the client
 * with SetGarvovexHeaders, calls EvaluateSecurityRules and reads the privileges returned. Headers
 * are set right before every evaluation, so each call carries the current request's headers.
 * Errors from inside the try blocks are logged and rethrown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppDistributionService.Authorization.Filters;
using AppDistributionService.Model;
using AppDistributionService.Sense;
using AppDistributionService.Sense.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Authorization
{
    /// <summary>
    /// Checks the user's rights by sending the caller's own x-garvovex headers to the rules service.
    /// </summary>
    public class QrsAuthorizationService : IAuthorizationService
    {
        private const string GARVOVEX_SENSE_HEADER_PREFIX = "x-garvovex-";
        private const string GARVOVEX_SENSE_USER_HEADER = "x-garvovex-user";
        private const string GARVOVEX_SENSE_XSRF_KEY_HEADER = "x-garvovex-xrfkey";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger _logger;
        private readonly IQrsRestClient _qrsClient;

        /// <summary>
        /// The logger comes from LoggingProvider rather than the constructor, so only the context
        /// accessor and the rules client are injected.
        /// </summary>
        public QrsAuthorizationService(IHttpContextAccessor httpContextAccessor, IQrsRestClient qrsClient)
        {
            _httpContextAccessor = httpContextAccessor;
            _qrsClient = qrsClient;
            _logger = LoggingProvider.CreateLogger<QrsAuthorizationService>();
        }

        /// <summary>
        /// Returns true only when some response item lists the exact privilege mapped from the
        /// operation. For example, Delete maps to SecurityActions.Delete, so a response whose items
        /// list only Read yields false and logs a warning.
        /// </summary>
        public async Task<bool> IsAuthorized(AppDistributionStatus status, EntityOperation operation, FilterType filterType)
        {
            // None is kept only when the operation is outside the three mapped members, and it is
            // then the privilege requested.
            var expectedSecurityAction = SecurityActions.None;
            switch (operation)
            {
                case EntityOperation.Create:
                    expectedSecurityAction = SecurityActions.Create;
                    break;
                case EntityOperation.Delete:
                    expectedSecurityAction = SecurityActions.Delete;
                    break;
                case EntityOperation.Update:
                    expectedSecurityAction = SecurityActions.Update;
                    break;
            }

            // GetFilter runs before the try block, so an unknown filter type throws without being
            // logged.
            var filter = GetFilter(filterType);

            var request = new SecurityRulesEvaluationRequest
            {
                Resources = new List<RulesEvaluationRequestItem> { filter.CreateItem(status) },
                Privileges = new List<SecurityActions> { expectedSecurityAction }
            };


            try
            {
                SetGarvovexHeaders();
                var rulesEvaluationResponse = await _qrsClient.EvaluateSecurityRules(request);
                var hasPrivilege = rulesEvaluationResponse.Any(item =>
                    item.Privileges.Any(privilege => privilege.Equals(expectedSecurityAction)));

                if (!hasPrivilege)
                    _logger.LogWarning("The user does not have enough privileges for operation {operation}", expectedSecurityAction);

                return hasPrivilege;
            }
            catch (System.Exception e)
            {
                _logger.LogError("Error when evaluating access rules", e);
                throw;
            }
        }

        /// <summary>
        /// Returns the statuses, in input order, that match some Read-granting response item
        /// through filter.Validate. For example, statuses for apps A, A and B with Read granted
        /// only on A give back both A statuses and drop B.
        /// </summary>
        public async Task<IEnumerable<AppDistributionStatus>> Filter(List<AppDistributionStatus> statuses, FilterType filterType)
        {
            // An empty list returns at once, with no header copy and no remote call. A null list
            // throws here, outside the try block.
            if (!statuses.Any())
            {
                return statuses;
            }

            var privileges = new List<SecurityActions> { SecurityActions.Read };

            // Items go into a HashSet, so statuses that share a resource are sent once only when
            // RulesEvaluationRequestItem equality treats their items as equal.
            var itemsHash = new HashSet<RulesEvaluationRequestItem>();

            var filter = GetFilter(filterType);

            foreach (var status in statuses)
            {
                itemsHash.Add(filter.CreateItem(status));
            }

            var request = new SecurityRulesEvaluationRequest
            {
                Resources = itemsHash.ToList(),
                Privileges = privileges
            };

            try
            {
                SetGarvovexHeaders();
                var rulesEvaluationResponse = await _qrsClient.EvaluateSecurityRules(request);
                var validItems = rulesEvaluationResponse.Where(i => privileges.All(p => i.Privileges.Contains(p)));
                // ToList runs the matching inside the try block, so errors raised while matching
                // are logged here and not when the caller enumerates the result.
                return statuses.Where(status => validItems.Any(validItem => filter.Validate(validItem, status))).ToList();
            }
            catch (System.Exception e)
            {
                _logger.LogError("Error when evaluating access rules", e);
                throw;
            }
        }

        /// <summary>
        /// Returns the status itself when Read is granted, and otherwise null. A null status
        /// returns null with no remote call.
        /// </summary>
        public async Task<AppDistributionStatus> Filter(AppDistributionStatus status, FilterType filterType)
        {
            if (status == null)
            {
                return null;
            }

            var filter = GetFilter(filterType);

            var privileges = new List<SecurityActions> { SecurityActions.Read };

            var request = new SecurityRulesEvaluationRequest
            {
                Resources = new List<RulesEvaluationRequestItem> { filter.CreateItem(status) },
                Privileges = privileges
            };

            try
            {
                SetGarvovexHeaders();
                var rulesEvaluationResponse = await _qrsClient.EvaluateSecurityRules(request);
                // Only the first response item is read, because the request names a single
                // resource; an empty response gives null.
                var item = rulesEvaluationResponse.FirstOrDefault();
                return item != null && privileges.All(p => item.Privileges.Contains(p))
                    ? status
                    : null;
            }
            catch (System.Exception e)
            {
                _logger.LogError("Error when evaluating access rules", e);
                throw;
            }
        }

        /// <summary>
        /// Reads HttpContext from the accessor, so it needs an active HTTP request; outside a
        /// request HttpContext is null and this throws.
        /// </summary>
        private void SetGarvovexHeaders()
        {
            var garvovexSenseHttpHeaders = _httpContextAccessor.HttpContext.Request.Headers;

            // All x-garvovex headers are forwarded except the xrfkey header, with names compared
            // ignoring case.
            var garvovexHeaders = garvovexSenseHttpHeaders
                .Where(header => header.Key.StartsWith(GARVOVEX_SENSE_HEADER_PREFIX, System.StringComparison.OrdinalIgnoreCase)
                                 && !header.Key.Equals(GARVOVEX_SENSE_XSRF_KEY_HEADER, System.StringComparison.OrdinalIgnoreCase))
                .ToDictionary(x => x.Key, x => x.Value.ToString(), System.StringComparer.OrdinalIgnoreCase);

            // The dictionary uses an ordinal ignore-case comparer, so a header sent as
            // X-Garvovex-User counts as present here.
            if (!garvovexHeaders.ContainsKey(GARVOVEX_SENSE_USER_HEADER))
            {
                // When the request has no x-garvovex-user header, an empty one is sent in its place.
                garvovexHeaders[GARVOVEX_SENSE_USER_HEADER] = string.Empty;
            }

            // For example, incoming x-garvovex-user and x-garvovex-xrfkey headers leave only
            // x-garvovex-user in the dictionary passed to the client.
            _qrsClient.SetHeaders(garvovexHeaders);
        }

        /// <summary>
        /// Only FilterType.App is mapped, and a new AppFilter is created on each call; any other
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        private IFilter GetFilter(FilterType filterType) =>
            filterType switch
            {
                FilterType.App => new AppFilter(),
                _ => throw new System.ArgumentOutOfRangeException(nameof(filterType), filterType, $"Filter type {filterType} does not exist.")
            };
    }
}
