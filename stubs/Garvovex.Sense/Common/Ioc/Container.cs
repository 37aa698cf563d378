// Stand-in for the maker's shared framework: the Autofac container of a service. CreateContainer registers the
// framework's services and every *InjectionModule of the calling program's assemblies (and the assemblies they
// reference, by name prefix), then the caller's own registrations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Module = Autofac.Module;
using Garvovex.Sense.Common.Communication.REST.Client;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Ioc;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Configuration;
using Garvovex.Sense.Common.Security.Certificates;
using Garvovex.Sense.Common.Security.Logging;
using Garvovex.Sense.Common.Security.Privileges;
using Garvovex.Sense.IO;
using Garvovex.Sense.Logging;
using Garvovex.Sense.Logging.Configuration;
using Garvovex.Sense.Communication.Security;

namespace Garvovex.Sense.Common.Ioc
{
    /// <summary>The framework's services.</summary>
    public class QVCommonInjectionModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ConfigurationUtil>().As<IConfigurationUtil>();
            builder.RegisterType<QSLogManager>().As<IQSLogManager>().SingleInstance();
            builder.RegisterType<LogMaster>().As<ILogMaster>().SingleInstance();
            builder.RegisterGeneric(typeof(TraceLogger<>)).As(typeof(ITraceLogger<>)).SingleInstance();
            builder.RegisterType<SystemFolderInformation>().As<ISystemFolderInformation>().SingleInstance();
            builder.RegisterType<SystemPrivileges>().As<ISystemPrivileges>().SingleInstance();
            builder.RegisterType<SetupLogFileSecurityAlgorithms>().As<ISetupLogFileSecurityAlgorithms>();
            builder.RegisterType<RESTEngineGlobalParameters>().As<IRESTEngineGlobalParameters>().SingleInstance();
            builder.RegisterType<RESTEngineFactory>().As<IRESTEngineFactory>().SingleInstance();
            builder.RegisterType<CallContext>().As<ICallContext>().InstancePerLifetimeScope();
            builder.RegisterType<BaseRESTClientFactory>().As<IBaseRESTClientFactory>().SingleInstance();
            builder.RegisterType<CertSetup>().As<ICertSetup>().SingleInstance();
            builder.RegisterType<CertificatesInstalled>().As<ICertificatesInstalled>().SingleInstance();
            builder.RegisterType<AppSettingsUtil>().As<IAppSettingsUtil>().SingleInstance();
            builder.RegisterType<Garvovex.Sense.Communication.Communication.WebSocketProtocol.WebSocketFactory>()
                .As<Garvovex.Sense.Communication.Communication.WebSocketProtocol.IWebSocketFactory>().SingleInstance();
        }
    }
}

namespace Garvovex.Sense.Communication
{
    public static class IoCContainer
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static IContainer CreateContainer(Action<ContainerBuilder> register = null)
        {
            return CreateContainer(Assembly.GetCallingAssembly(), register);
        }

        public static IContainer CreateContainer(Assembly program, Action<ContainerBuilder> register)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<QVCommonInjectionModule>();
            var prefix = program.GetName().Name.Split('.')[0];
            foreach (var assembly in Family(program, prefix))
            {
                foreach (var module in assembly.GetTypes().Where(t => typeof(Module).IsAssignableFrom(t) && !t.IsAbstract &&
                                                                      t.Name.EndsWith("InjectionModule", StringComparison.Ordinal) &&
                                                                      t.GetConstructor(Type.EmptyTypes) != null))
                {
                    builder.RegisterModule((Module)Activator.CreateInstance(module));
                }
            }
            register?.Invoke(builder);
            return builder.Build();
        }

        /// <summary>The program's assembly and those it references, directly or not, whose names start with the prefix.</summary>
        private static IEnumerable<Assembly> Family(Assembly program, string prefix)
        {
            var found = new Dictionary<string, Assembly>();
            var pending = new Stack<Assembly>(new[] { program });
            while (pending.Count > 0)
            {
                var assembly = pending.Pop();
                if (found.ContainsKey(assembly.FullName)) continue;
                found[assembly.FullName] = assembly;
                foreach (var reference in assembly.GetReferencedAssemblies().Where(r => r.Name.StartsWith(prefix, StringComparison.Ordinal)))
                {
                    pending.Push(Assembly.Load(reference));
                }
            }
            return found.Values.OrderBy(a => a.GetName().Name);
        }
    }
}
