/*
 * Tracks a distribution status record per source app and deployment pair through the Queued,
 * InProgress, Success and Failure states, and serves filtered, paged status queries. Each storage
 * call runs in its own unit of work from the session provider, and writes are saved before the
 * unit is disposed. Initialize reuses or inserts the pair's record and returns its id, which
 * Start, Fail and Finish then take. Query results pass through the authorization service with
 * FilterType.App.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AppDistributionService.Authorization;
using AppDistributionService.Authorization.Filters;
using AppDistributionService.Controllers.TableDto;
using AppDistributionService.DataAccess;
using AppDistributionService.Model;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Workflow
{
	public class AppDistributionStatusManager : IAppDistributionStatusManager
	{
		private readonly ISessionProvider _sessionProvider;
		private readonly IAuthorizationService _authorizationService;
		private readonly ILogger _logger = LoggingProvider.CreateLogger<AppDistributionStatusManager>();

		public AppDistributionStatusManager(ISessionProvider sessionProvider, IAuthorizationService authorizationService)
		{
			_sessionProvider = sessionProvider;
			_authorizationService = authorizationService;
		}

		/// <summary>
		/// Returns the id of the pair's record, creating the record or resetting an existing one to
		/// Queued.
		/// </summary>
		public async Task<Guid> Initialize(Guid appId, Guid deploymentId, string appName, string deploymentName)
		{
			using (var uow = _sessionProvider.CreateUnitOfWork())
			{
				var distributionStatuses = await uow.AppDistributionStatus.GetWhere(i =>
					i.DeploymentId == deploymentId &&
					i.SourceAppId == appId, 1, 0);
				// Only the first match is used; any further record for the same pair is left
				// untouched.
				var status = distributionStatuses.FirstOrDefault();

				if (status == null)
				{
					status = uow.AppDistributionStatus.Insert(new AppDistributionStatus
					{
						SourceAppId = appId,
						SourceAppName = appName,
						DeploymentId = deploymentId,
						DeploymentName = deploymentName,
						DistributionStatus = DistributionStatus.Queued,
						LastSyncDate = DateTime.UtcNow,
						CreatedDate = DateTime.UtcNow
					});
				}
				else
				{
					// A rerun clears the previous error and refreshes the names and sync time, but
					// keeps CreatedDate.
					status.DistributionStatus = DistributionStatus.Queued;
					status.SourceAppName = appName;
					status.DeploymentName = deploymentName;
					status.LastSyncDate = DateTime.UtcNow;
					status.ErrorMessage = null;
					uow.AppDistributionStatus.Update(status);
				}

				await uow.SaveChangesAsync();
				return status.Id;
			}
		}

		public async Task Start(Guid statusId)
		{
			using (var uow = _sessionProvider.CreateUnitOfWork())
			{
				// A missing id is logged and raised as ArgumentException; Fail and Finish do the
				// same.
				var status = await uow.AppDistributionStatus.GetById(statusId);
				if (status == null)
				{
					_logger.LogInformation($"AppDistribution status with Id {statusId} not found.");
					throw new ArgumentException($"AppDistribution status with Id {statusId} not found.");
				}

				status.DistributionStatus = DistributionStatus.InProgress;

				uow.AppDistributionStatus.Update(status);
				await uow.SaveChangesAsync();
			}
		}

		public async Task Fail(Guid statusId, Guid deploymentId, string errorMessage)
		{
			using (var uow = _sessionProvider.CreateUnitOfWork())
			{
				var status = await uow.AppDistributionStatus.GetById(statusId);
				if (status == null)
				{
					_logger.LogInformation($"AppDistribution status with Id {statusId} not found.");
					throw new ArgumentException($"AppDistribution status with Id {statusId} not found.");
				}

				status.DistributionStatus = DistributionStatus.Failure;
				// A null message is stored as an empty string, and the record's deployment id is
				// overwritten with the one given.
				status.ErrorMessage = errorMessage ?? "";
				status.DeploymentId = deploymentId;
				uow.AppDistributionStatus.Update(status);
				await uow.SaveChangesAsync();
			}
		}

		public async Task Finish(Guid statusId)
		{
			using (var uow = _sessionProvider.CreateUnitOfWork())
			{
				var status = await uow.AppDistributionStatus.GetById(statusId);
				if (status == null)
				{
					_logger.LogInformation($"AppDistribution status with Id {statusId} not found.");
					throw new ArgumentException($"AppDistribution status with Id {statusId} not found.");
				}

				status.DistributionStatus = DistributionStatus.Success;

				uow.AppDistributionStatus.Update(status);
				await uow.SaveChangesAsync();
			}
		}

		public async Task Purge(Guid sourceAppId, Guid deploymentId)
		{
			using (var uow = _sessionProvider.CreateUnitOfWork())
			{
				List<AppDistributionStatus> statuses;
				// The loop repeats only when a query returned exactly 25 rows. When queries yield
				// at most 25 rows, 60 matching rows are deleted as 25, 25 and 10, while exactly 50
				// rows need a third, empty query to end the loop.
				do
				{
					statuses = (await uow.AppDistributionStatus.GetWhere(s =>
						s.SourceAppId == sourceAppId &&
						s.DeploymentId == deploymentId)).ToList();

					foreach (var status in statuses)
					{
						uow.AppDistributionStatus.Delete(status.Id);
					}
					await uow.SaveChangesAsync();
				} while (statuses.Count == 25);
			}
		}

		public async Task<TableResponse> GetDistributionStatuses(StatusRequest request)
		{
			// Pages are read before authorization filtering, so a page can hold fewer rows than
			// Take once unauthorized rows are removed.
			var distributionStatuses = (await GetAllStatuses(request)).ToList();
			var authorizedStatuses = (await _authorizationService.Filter(distributionStatuses, FilterType.App)).ToList();
			var response = TableHelper.CreateTableResponse(authorizedStatuses, request.Body);
			return response;
		}

		public async Task<AppDistributionStatus> GetDistributionStatus(Guid id)
		{
			using (var uow = _sessionProvider.CreateUnitOfWork())
			{
				var result = await uow.AppDistributionStatus.GetById(id);
				return await _authorizationService.Filter(result, FilterType.App);
			}
		}

		private async Task<IEnumerable<AppDistributionStatus>> GetAllStatuses(StatusRequest request)
		{
			Type propertyType;
			(var filterLambda, var orderLambda) = ParseQueryParameters(request, out propertyType);
			using (var uow =_sessionProvider.CreateUnitOfWork())
			{
				var parameters = new object[]
					{filterLambda, orderLambda, request.Take, request.Skip, request.OrderAscending};
				// The repository receives the order key type plus the parameters in the order
				// filter, order, take, skip, ascending.
				var result = await uow.AppDistributionStatus.GetWhere(propertyType, parameters);
				return result;
			}
		}

		/// <summary>
		/// Turns the request's filter and order column into lambdas, using QueryDefaults for
		/// whichever is missing. Any failure is logged and rethrown as QueryParsingException.
		/// </summary>
		private (System.Linq.Expressions.LambdaExpression, System.Linq.Expressions.LambdaExpression) ParseQueryParameters(
			StatusRequest request,
			out Type propertyType)
		{
			try
			{
				var queryParser = new Garvovex.ServiceUtils.QueryExpressions.QueryExpressionParser();
				var fromFilter = queryParser.FromFilter<AppDistributionStatus>(request.Filter);
				var filterLambda = queryParser.ToLambda<AppDistributionStatus>(fromFilter);
				var linqExpression = queryParser.FromOrderBy<AppDistributionStatus>(request.OrderColumn, out propertyType);
				var orderLambda = queryParser.ToLambda<AppDistributionStatus>(linqExpression);

				if (propertyType == null)
				{
					// When no order column was parsed, the default order key type is used.
					propertyType = QueryDefaults<AppDistributionStatus>.DefaultOrderByType;
				}

				return (
					filterLambda ?? QueryDefaults<AppDistributionStatus>.DefaultWhere,
					orderLambda ?? QueryDefaults<AppDistributionStatus>.DefaultOrderBy
				);
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with message: {ex.Message}. Parsed request: {request}", ex);
				throw new Application.QueryParsingException("Error while parsing request parameters.", ex);
			}
		}
	}
}
