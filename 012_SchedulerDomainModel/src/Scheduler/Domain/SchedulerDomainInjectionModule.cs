/*
 * Autofac module whose Load registers nothing with the container builder.
 */
using Autofac;

namespace Scheduler.Domain
{
    public class SchedulerDomainInjectionModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
        }
    }
}
