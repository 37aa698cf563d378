/*
 * Bundles the services a load-balancing handler needs. The constructor rejects a null for any of
 * its four arguments. It keeps the configuration, environment and performance info as given. From
 * the log manager it derives an audit logger and a system logger, both tagged with this class as
 * their source.
 */
using System;
using System.Reflection;
using Proxy.Monitoring;
using Proxy.Settings;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Proxy.SessionEstablishment
{
    public class LoadBalancingHandlerDependencies : ILoadBalancingHandlerDependencies
    {
        /// <summary>
        /// Found once through reflection; it is this class, passed to the log manager as the logger
        /// source type.
        /// </summary>
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        public LoadBalancingHandlerDependencies( IQSLogManager qsLogManager, IProxyConfiguration proxyConfiguration, IProxyEnvironment environment, IPerformanceInfo performanceInfo )
        {
            if ( qsLogManager == null )
                throw new ArgumentNullException( "qsLogManager" );

            if ( proxyConfiguration == null )
                throw new ArgumentNullException( "proxyConfiguration" );

            if ( environment == null )
                throw new ArgumentNullException( "environment" );

            if ( performanceInfo == null )
                throw new ArgumentNullException( "performanceInfo" );

            ProxyConfiguration = proxyConfiguration;
            Environment = environment;
            PerformanceInfo = performanceInfo;

            // The log manager itself is not stored; only the two loggers taken from it are.
            AuditLog = qsLogManager.GetLogger( Facility.Audit, _declaringType );
            SystemLog = qsLogManager.GetLogger( Facility.System, _declaringType );
        }

        public IQSLog SystemLog { get; private set; }
        public IQSLog AuditLog { get; private set; }
        public IPerformanceInfo PerformanceInfo { get; private set; }
        public IProxyEnvironment Environment { get; private set; }
        public IProxyConfiguration ProxyConfiguration { get; private set; }
    }
}
