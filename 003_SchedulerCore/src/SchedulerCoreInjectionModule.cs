/*
 * Registers this assembly's resources, OpenAPI info and node config with the Autofac container,
 * each exposed through its interfaces so the REST routes can resolve them. AsImplementedInterfaces
 * lets one class serve several routes, such as NotifierResource for both the master and slave
 * notifiers.
 */
using Autofac;
using Scheduler.Core.OpenApi;
using Scheduler.Core.Resource;
using Scheduler.Core.Resource.Common;
using Scheduler.Core.Resource.Master;

namespace Scheduler.Core
{
    public class SchedulerCoreInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<NotifierResource>().AsImplementedInterfaces();
            builder.RegisterType<AliveResource>().AsImplementedInterfaces();
            builder.RegisterType<HealthCheckResource>().AsImplementedInterfaces();
            // A single shared instance, so the state other code sets is the state
            // HealthCheckResource checks.
            builder.RegisterType<HealthCheckProvider>().As<IHealthCheckProvider>().SingleInstance();
            builder.RegisterType<SlaveResource>().AsImplementedInterfaces();
            builder.RegisterType<AboutResource>().AsImplementedInterfaces();
            builder.RegisterType<InternalManagementResource>().AsImplementedInterfaces();
            builder.RegisterType<OpenApiInfo>().AsImplementedInterfaces();
            builder.RegisterType<NodeConfig>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
