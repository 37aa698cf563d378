/*
 * Registers the scheduler communication services in an Autofac container so that each interface
 * resolves to its concrete class. Most registrations are single instance, so every consumer in one
 * container shares the same object. The REST client and the master client have no lifetime set, so
 * Autofac's default gives each resolution its own new instance.
 */
using Autofac;
using Scheduler.Communication.Notification;
using Scheduler.Communication.Service;
using Scheduler.Communication.Settings;
using Scheduler.Communication.Util;
using Scheduler.Communication.Wrapper.Master;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Monitoring.Util;

namespace Scheduler.Communication
{
    public class SchedulerCommunicationInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Clock>().As<IClock>().SingleInstance();
            // No lifetime is given here, so each component that depends on ISchedulerRestClient
            // receives a separate instance.
            builder.RegisterType<SchedulerRestClient>().As<ISchedulerRestClient>();
            builder.RegisterType<NotificationManager>().As<INotificationManager>().SingleInstance();
            builder.RegisterType<RepositoryConnection>().As<IRepositoryConnection>().SingleInstance();
            builder.RegisterType<RepositoryClient>().As<IRepositoryClient>().SingleInstance();
            builder.RegisterType<RepositoryClientFactory>().As<IRepositoryClientFactory>().SingleInstance();
            builder.RegisterType<RepositoryAccessor>().As<IRepositoryAccessor>().SingleInstance();
            builder.RegisterType<MasterClient>().As<IMasterClient>();
            builder.RegisterType<ClusterClient>().As<IClusterClient>().SingleInstance();
            builder.RegisterType<SettingsManager>().As<ISettingsManager>().SingleInstance();
        }
    }
}
