using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// The parts of a service start that depend on its configuration: environment, services and
    /// the request pipeline.
    /// </summary>
    public interface IStartupConfigurationService
    {
        void ConfigureEnvironment(IHostingEnvironment env, IConfiguration configuration);

        void ConfigureServices(IServiceCollection services, IMvcCoreBuilder mvcBuilder);

        void Configure(IApplicationBuilder app);
    }
}
