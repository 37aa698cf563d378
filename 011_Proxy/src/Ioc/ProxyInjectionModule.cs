using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autofac;
using Garvovex.Sense.Common.Ioc;
using Garvovex.Sense.Common.Ioc.Attributes;
using Module = Autofac.Module;

namespace Proxy.Ioc
{
    /// <summary>
    /// The proxy's registrations: every class of this assembly under the interfaces it implements,
    /// one per container when marked [IoCSingleton], one per lifetime scope when marked
    /// [IoCInstancePerLifetime], else one per dependency; the root ITreeLifetimeScope; and the
    /// framework's proxy services. Found by IoCContainer.CreateContainer through its name.
    /// </summary>
    public class ProxyInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<QVProxyServicesModule>();

            var types = typeof(ProxyInjectionModule).Assembly.GetTypes().Where(t =>
                t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && t.GetInterfaces().Length > 0 &&
                !typeof(Exception).IsAssignableFrom(t) && !typeof(Attribute).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) &&
                !typeof(System.ServiceProcess.ServiceBase).IsAssignableFrom(t) && !typeof(Module).IsAssignableFrom(t) &&
                t.GetCustomAttribute<CompilerGeneratedAttribute>() == null && t != typeof(TreeLifetimeScope));

            foreach (var type in types)
            {
                var registration = builder.RegisterType(type).AsImplementedInterfaces();
                if (type.GetCustomAttribute<IoCSingletonAttribute>() != null) registration.SingleInstance();
                else if (type.GetCustomAttribute<IoCInstancePerLifetimeAttribute>() != null) registration.InstancePerLifetimeScope();
            }

            builder.Register(c => new TreeLifetimeScope(c.Resolve<ILifetimeScope>())).As<ITreeLifetimeScope>().SingleInstance();
        }
    }
}
