/*
 * Answers an anonymous GET on /health with an empty 200 response, outside API versioning, so
 * callers can check that the service is reachable.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AppDistributionService.Controllers
{
    [ApiVersionNeutral]
    [Route("[controller]")]
    public class HealthController : ControllerBase
    {
        [HttpGet]
        [ProducesResponseType(200)]
        [AllowAnonymous]
        public IActionResult CheckHealth()
        {
            return this.Ok();
        }
    }
}
