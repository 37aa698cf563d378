/*
 * Reads proxy settings from the local repository through the environment's REST client and turns
 * them into IProxySettings with the injected factory. RetrieveSettings asks for the local proxy
 * service first and for the central server node configuration only after that succeeds. If either
 * is missing it returns null. Every repository call goes through TryRetrieveSettingsFor, which
 * turns a null result or an exception into a logged warning and a null return, so callers get null
 * instead of an exception.
 */
using System;
using System.Net;
using System.Reflection;
using Proxy.Communication.Rest;
using Proxy.Domain.Model;
using Proxy.Util;
using Garvovex.Sense.Common.Logging;
using Garvovex.Sense.Logging;

namespace Proxy.Settings
{
    public class SettingsHandler : ISettingsHandler
    {
        #region Fields

        private readonly IProxyEnvironment _environment;
        private readonly Func<ProxyService, ServerNodeConfiguration, IProxySettings> _settingsProvider;
        private readonly IQSLog _systemLog;
        private readonly IQSLog _serviceLog;
        private static readonly Type DeclaringType = MethodBase.GetCurrentMethod().DeclaringType;

        #endregion
        #region Constructor

        public SettingsHandler(
            IQSLogManager logManager,
            IProxyEnvironment environment,
            Func<ProxyService, ServerNodeConfiguration, IProxySettings> settingsProvider )
        {
            if ( logManager == null )
                throw new ArgumentNullException( "logManager" );
            if ( environment == null )
                throw new ArgumentNullException( "environment" );
            if ( settingsProvider == null )
                throw new ArgumentNullException( "settingsProvider" );
            // The service logger receives production error entries; the system logger receives the
            // warnings.
            _serviceLog = logManager.GetLogger( Facility.Service, DeclaringType );
            _environment = environment;
            _settingsProvider = settingsProvider;
            _systemLog = logManager.GetLogger( Facility.System, DeclaringType );
          
        }

        #endregion
        #region Methods

        public IProxySettings RetrieveSettings()
        {
            IQrsRestClient qrsClient = _environment.LocalQrsRestClient;
            // The method group is passed uncalled, so the request runs inside
            // TryRetrieveSettingsFor's try block.
            var proxyService = TryRetrieveSettingsFor( qrsClient.GetLocalProxyService, "proxy service settings" );
            // A failed first request skips the second request entirely.
            var serverNodeConfig = proxyService == null
                ? null
                : TryRetrieveSettingsFor( qrsClient.GetCentralServerNodeConfiguration, "server node configuration" );
            // Both parts are required; e.g. a proxy service found with no node configuration
            // returns null, not partial settings.
            if ( proxyService != null && serverNodeConfig != null )
                return _settingsProvider( proxyService, serverNodeConfig );
            return null;
        }

        public ServerNodeConfiguration RetrieveLocalServerNodeConfiguration()
        {
            return TryRetrieveSettingsFor( _environment.LocalQrsRestClient.GetLocalServerNodeConfiguration, "local server node configuration" );
        }

        /// <summary>
        /// A null result logs a warning naming the resource, e.g. "Could not retrieve proxy service
        /// settings from local repository", and returns null.
        /// </summary>
        private T TryRetrieveSettingsFor<T>( Func<T> call, string resourceName ) where T : AbstractRepositoryObject, IProxyModelObject
        {
            try
            {
                T result = call();
                if ( result == null )
                {
                    var warningText = string.Format( "Could not retrieve {0} from local repository", resourceName );
                    _systemLog.Warn( warningText );
                    return null;
                }

                return result;
            }
            catch ( Exception ex )
            {
                string logText;
                // A WebException means the request itself failed, so the message says the
                // repository could not be contacted; any other exception gets the generic error
                // text.
                if ( ex is WebException )
                {
                    logText = string.Format( "Could not contact local repository to retrieve {0}", resourceName );
                }
                else
                {
                    logText = string.Format( "Error when contacting local repository to retrieve {0}", resourceName );
                }
                _systemLog.Warn( logText, ex );
                // Also writes the failure, with its HResult and message, to the service log under
                // the proxy startup use case.
                ProductionLogUtils.LogErrorToServiceLog( _serviceLog, null, UseCase.ProxyStartupAndTermination, logText, ex.HResult, ex.Message );
            }
            // Reached only after an exception has been logged.
            return null;
        }

        #endregion
    }
}
