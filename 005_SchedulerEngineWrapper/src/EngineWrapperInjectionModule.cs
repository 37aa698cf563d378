/*
 * Registers the wrapper services with Autofac. The process manager, connection manager and SDK
 * provider are singletons, so one reservation count is shared, while ReloadProvider is created per
 * dependency.
 */
using Autofac;

namespace Scheduler.EngineWrapper
{
    public class EngineWrapperInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ProcessManager>().As<IProcessManager>().SingleInstance();
            builder.RegisterType<EngineConnectionManager>().As<IEngineConnectionManager>().SingleInstance();
            builder.RegisterType<EngineSDKProvider>().As<IEngineSDKProvider>().SingleInstance();
            builder.RegisterType<ReloadProvider>().As<IReloadProvider>();
        }

    }
}
