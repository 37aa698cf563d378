/*
 * Autofac registrations for the slave. The managers, helpers and coordinator are single instances
 * shared by everything that resolves them, while executors, the reload provider and the resource
 * classes get a new instance on each resolution.
 */
using Autofac;
using Scheduler.Core.Resource;
using Scheduler.EngineWrapper;
using Scheduler.Slave.Execution;
using Scheduler.Slave.Master;
using Scheduler.Slave.Resources;
using Scheduler.Slave.Tasks;
using Scheduler.Slave.Verification;

namespace Scheduler.Slave.IoC
{
    public class SchedulerSlaveInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MasterManager>().As<IMasterManager>().SingleInstance();
            builder.RegisterType<LoadBalanceHelper>().As<ILoadBalanceHelper>().SingleInstance();
            builder.RegisterType<ExecutionManager>().As<IExecutionManager>().SingleInstance();
            builder.RegisterType<TaskFactory>().As<ITaskFactory>().SingleInstance();
            builder.RegisterType<TaskVerification>().As<ITaskVerification>().SingleInstance();
            builder.RegisterType<EngineConnectionManager>().As<IEngineConnectionManager>().SingleInstance();
            // Not shared. ExecutionManager's Func of session and task is supplied by Autofac,
            // which builds a new Executor on each call from those two arguments and resolves the
            // rest from the container.
            builder.RegisterType<Executor>().As<IExecutor>();
            builder.RegisterType<ReloadProvider>().As<IReloadProvider>();

            builder.RegisterType<SlaveExecutionResource>().As<ISlaveExecutionResource>();
            builder.RegisterType<SlaveVerificationResource>().As<ISlaveVerificationResource>();
            builder.RegisterType<LoadBalancingResource>().As<ILoadBalancingResource>();

            builder.RegisterType<SlaveCoordinator>().As<ISlaveCoordinator>().SingleInstance();
        }
    }
}
