// Stand-in for the maker's shared framework: the framework services a proxy-type service uses (timers, triggers,
// clock, SAML metadata, log archiving, and the communication stack: DNS, TCP clients, TLS streams, HTTP header
// parsing, WebSocket handshakes, communication logging). A service registers this module in its container.
using Autofac;
using Garvovex.Sense.Common.Communication.SAML;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Common.Timers;
using Garvovex.Sense.Common.Triggers;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.Security;
using Garvovex.Sense.Communication.Communication.Tcp;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.Communication.Log;
using Garvovex.Sense.Communication.Security.Certificates;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Garvovex.Sense.Common.Ioc
{
    public class QVProxyServicesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WrappedTimer>().As<IWrappedTimer>();
            builder.RegisterType<OneShotTimer>().As<IOneShotTimer>();
            builder.RegisterType<AsyncTrigger>().As<IAsyncTrigger>();
            builder.RegisterType<DateTimeProvider>().As<IDateTimeProvider>().SingleInstance();
            builder.RegisterType<EntityDescriptorFactory>().As<IEntityDescriptorFactory>().SingleInstance();
            builder.RegisterType<LogEntityManager>().As<ILogEntityManager>();
            builder.RegisterType<DnsHandler>().As<IDnsHandler>().SingleInstance();
            builder.RegisterType<EnvironmentWrapper>().As<IEnvironmentWrapper>().SingleInstance();
            builder.RegisterType<StreamFactory>().As<IStreamFactory>().SingleInstance();
            builder.RegisterGeneric(typeof(TcpClientWrapperFactory<>)).As(typeof(ITcpClientWrapperFactory<>)).SingleInstance();
            builder.RegisterType<HeaderParser>().As<IHeaderParser>();
            builder.RegisterType<WebSocketHandshake>().As<IWebSocketHandshake>();
            builder.RegisterType<CommLogManager>().As<ICommLogManager>().SingleInstance();
        }
    }
}
