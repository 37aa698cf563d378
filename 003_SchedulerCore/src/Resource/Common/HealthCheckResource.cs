using System.Diagnostics.CodeAnalysis;
using Garvovex.Sense.Common.Communication.Server;
using Garvovex.Sense.Common.Exceptions;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Scheduler.Domain.Model;

namespace Scheduler.Core.Resource.Common
{
    public class HealthCheckResource : IMasterHealthCheckResource
    {
        private readonly IHealthCheckProvider _healthCheckProvider;

        public HealthCheckResource(IHealthCheckProvider healthCheckProvider)
        {
            _healthCheckProvider = healthCheckProvider;
        }

        /// <summary>
        /// Success is signalled only by the HTTP status; any state other than Running makes Execute
        /// throw a 503.
        /// </summary>
        public string HealthCheck()
        {
            _healthCheckProvider.Execute(); //will throw exception if service is stopped
            return string.Empty; //this is to serve page with no data, only http status
        }
    }
}
