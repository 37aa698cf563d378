/*
 * Registers the scheduler master's components with Autofac. The slave, task, execution, chain and
 * schedule managers, the health collector and reporter and the coordinator are single instances
 * shared by all consumers. The task and chain stores and the slave client are created fresh for
 * each dependency.
 */
using Autofac;
using Scheduler.Communication.Wrapper.Slave;
using Scheduler.Core.Resource;
using Scheduler.Master.Chain;
using Scheduler.Master.Executor;
using Scheduler.Master.Resources;
using Scheduler.Master.Schedule;
using Scheduler.Master.Slave;
using Scheduler.Master.Task;
using Scheduler.Master.Util;
using Scheduler.Monitoring.Health;

namespace Scheduler.Master
{
    public class SchedulerMasterInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SlaveManager>().As<Slave.ISlaveManager>().SingleInstance();
            builder.RegisterType<SlaveManagerResource>().As<ISlaveManagerResource>().SingleInstance();

            builder.RegisterType<Task.TaskStore>().As<ITaskStore>().InstancePerDependency();

            builder.RegisterType<SlaveClient>().As<ISlaveClient>().InstancePerDependency();
            builder.RegisterType<TaskManager>().As<ITaskManager>().SingleInstance();

            builder.RegisterType<ExecutionStore>().As<IExecutionStore>().SingleInstance();
            builder.RegisterType<ExecutionManager>().As<IExecutionManager>().SingleInstance();

            builder.RegisterType<ChainStore>().As<IChainStore>().InstancePerDependency();
            builder.RegisterType<ChainManager>().As<IChainManager>().SingleInstance();

            builder.RegisterType<ScheduleEngine>().As<IScheduleEngine>().SingleInstance();
            builder.RegisterType<ScheduleManager>().As<IScheduleManager>().SingleInstance();
            builder.RegisterType<ScheduledTaskHelper>().As<IScheduledTaskHelper>().SingleInstance();

            // One shared coordinator means its constructor, which attaches listeners to the task
            // and chain managers and registers for notifications, runs once per container.
            builder.RegisterType<MasterCoordinator>().As<IMasterCoordinator>().SingleInstance();

            // No lifetime is given, so Autofac's default applies and each resolve creates a new
            // instance.
            builder.RegisterType<MasterTaskResource>().As<IMasterTaskResource>();
            builder.RegisterType<MasterExecutionResource>().As<IMasterExecutionResource>();

            builder.RegisterType<HealthCollector>().As<IHealthCollector>().SingleInstance();
            builder.RegisterType<HealthReporter>().As<IHealthReporter>().SingleInstance();

            // Registered only as its own concrete type, not behind an interface.
            builder.RegisterType<TaskSessionProgressTranslatorFactory>().AsSelf();
        }
    }
}
