/*
 * Autofac module for the scheduler monitoring services: it registers the common module first, then
 * the metrics, log controller, log scope and log source types as one instance per container, while
 * the logging configuration and verbosity converter get a new instance per resolution.
 */
using Autofac;
using Garvovex.Sense.Common.Ioc;
using Scheduler.Monitoring.Logging;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Metrics;
using Garvovex.Sense.Logging;

namespace Scheduler.Monitoring
{
    public class SchedulerMonitoringInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<QVCommonInjectionModule>();
            // AsImplementedInterfaces exposes the single instance under each interface it
            // implements, so every one of those interfaces resolves to the same object.
            builder.RegisterType<MetricsController>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<Metrics.Metrics>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<LogController>().As<ILogController>().SingleInstance();
            builder.RegisterType<SchedulerLoggingConfiguration>().As<IQSLoggingConfiguration>();
            builder.RegisterType<LogVerbositySettingConverter>().As<ILogVerbositySettingConverter>();
            builder.RegisterType<LogScope>().As<ILogScope>().SingleInstance();
            builder.RegisterType<LogSource>().As<ILogSource>().SingleInstance();
        }
    }
}
