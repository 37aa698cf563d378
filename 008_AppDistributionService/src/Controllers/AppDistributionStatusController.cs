using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using AppDistributionService.Application;
using AppDistributionService.Controllers.TableDto;
using AppDistributionService.Deployments;
using AppDistributionService.Model;
using AppDistributionService.Workflow;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Garvovex.ServiceUtils.Logging;

namespace AppDistributionService.Controllers
{
    [ApiVersion("1.0")]
    [Route("v{version:apiVersion}/[controller]")]
    [ValidateModel]
    public class AppDistributionStatusController : ControllerBase
    {
        /// <summary>
        /// The logger is static, so it is shared by all controller instances.
        /// </summary>
        private static readonly ILogger _logger = LoggingProvider.CreateLogger<HybridDeploymentRestClient>();
        private readonly IAppDistributionStatusManager _appDistributionStatusManager;

        public AppDistributionStatusController(IAppDistributionStatusManager distributionStatusService)
        {
            _appDistributionStatusManager = distributionStatusService;
        }

        /// <summary>
        /// Returns a list of <see cref="AppDistributionStatus"/> for a given tenant based on provided parameters.
        /// </summary>
        /// <param name="take">Limits the number of objects returned.</param>
        /// <param name="skip">Skipping the objects before returning list.</param>
        /// <param name="filter">Filter the result. Syntax query language.</param>
        /// <param name="orderAscending">If true orders the objects in ascending order before returning.</param>
        /// <param name="sortColumn">Column name to order the objects on.</param>
        [HttpPost("table")]
        [ProducesResponseType(typeof(TableResponse), 200)]
        [ProducesResponseType(400)]
        public async Task<IActionResult> Get(
            int? take,
            int? skip,
            string filter,
            bool? orderAscending,
            string sortColumn,
            [FromBody] TableRequest body)
        {
            try
            {
                // Builds the request from the query string and body; a bad filter or sort surfaces
                // as a QueryParsingException.
                var request = new StatusRequest(take, skip, filter, orderAscending, sortColumn, body);

                var response = await _appDistributionStatusManager.GetDistributionStatuses(request);
                return Ok(response);
            }
            catch (QueryParsingException e)
            {
                // Query parsing errors become 400 responses carrying the parser message; any other
                // error is logged and rethrown.
                return BadRequest($"Bad query parameters. {e.Message}.");
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Returns a specific <see cref="AppDistributionStatus"/> for a given <see cref="AppDistributionStatus.Id"/>.
        /// </summary>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(AppDistributionStatus), 200)]
        public async Task<IActionResult> Get(Guid id)
        {
            var result = await _appDistributionStatusManager.GetDistributionStatus(id);

            // A missing status yields 404 rather than an empty 200.
            if (result == null)
                return NotFound();

            return new ObjectResult(result);
        }
    }
}
