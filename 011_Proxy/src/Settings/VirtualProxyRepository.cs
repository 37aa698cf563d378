/*
 * Maps URL prefixes to virtual proxy instances and guards the map with a reader/writer lock.
 * UpdateRepository rebuilds the whole map inside _lock.Write. It creates each proxy from its
 * config through a factory resolved in the given settings scope and skips any config whose proxy
 * fails to build. Lookups run inside _lock.Read. Keys are stored lower-cased, and lookups
 * URL-decode and then lower-case the incoming prefix before matching.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web;
using Proxy.Domain.Model;
using Proxy.Exceptions;
using Proxy.Ioc;
using Proxy.Monitoring;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;

namespace Proxy.Settings
{
    #region VirtualProxyRepository

    [Garvovex.Sense.Common.Ioc.Attributes.IoCSingleton]
    public sealed class VirtualProxyRepository : IVirtualProxyRepository
    {
        #region Constants

        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        #endregion

        #region Private variables

        private readonly IScopedFactory _scopedFactory;
        private readonly IQSLog _systemLog;
        private readonly DisposeLock _disposeLock;

        #endregion

        #region Private fields

        private readonly Dictionary<string, IVirtualProxy> _prefixMapVirtualProxy = new Dictionary<string, IVirtualProxy>();
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        #endregion

        #region Constructor

        public VirtualProxyRepository(
            IQSLogManager logManager,
            IScopedFactory scopedFactory )
        {
            if (logManager == null)
                throw new ArgumentNullException("logManager");
            if ( scopedFactory == null )
                throw new ArgumentNullException( "scopedFactory" );

            _systemLog = logManager.GetLogger( Facility.System, _declaringType );

            _scopedFactory = scopedFactory;
            _disposeLock = new DisposeLock();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Disposes the reader/writer lock; any later lookup or update that takes it throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if ( _disposeLock.Disposed )
                return;

            _lock.Dispose();
        }

        [SuppressMessage( "Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase" )]
        public IVirtualProxy GetProxyFromPrefix( string prefix )
        {
            return _lock.Read( () =>
            {
                // E.g. "Sales%20Team" decodes and lower-cases to "sales team", which matches a
                // config prefix of "Sales Team".
                string decodedNormalizedPrefix = HttpUtility.UrlDecode( prefix ).ToLowerInvariant();
                if ( !_prefixMapVirtualProxy.ContainsKey( decodedNormalizedPrefix ) )
                {
                    Func<string> unexpectedRequestMessageProvider =
                        () => string.Format( CultureInfo.InvariantCulture, Localization.QPS.proxy_settings_unknown_prefix, prefix,
                            decodedNormalizedPrefix );

                    // An unknown prefix throws with status 500. The message is built only on
                    // demand, from localized text that includes both the raw and the normalized
                    // prefix.
                    throw new VirtualProxyRepositoryException( unexpectedRequestMessageProvider, (int)HttpStatusCode.InternalServerError, null );
                }
                return _prefixMapVirtualProxy[decodedNormalizedPrefix];
            } );
        }

        public bool ContainsPrefix( string prefix )
        {
            return _lock.Read<bool>( () =>
            {
                // Uses the same normalization as GetProxyFromPrefix but returns false instead of
                // throwing.
                return _prefixMapVirtualProxy.Keys.Contains( HttpUtility.UrlDecode( prefix ).ToLowerInvariant() );
            } );
        }

        public IList<string> GetAllPrefixes()
        {
            // Returns the prefixes as configured, not the lower-cased keys, in a new list that
            // later updates do not change.
            return _lock.Read( () => _prefixMapVirtualProxy.Select( vp => vp.Value.Settings.Prefix ).ToList() );
        }

        [SuppressMessage( "Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase" )]
        public void UpdateRepository( IEnumerable<VirtualProxyConfig> virtualProxyConfigurations, ITreeLifetimeScope currentSettingsScope )
        {
            _lock.Write( () =>
                {
                    // The map is cleared first, so a config whose proxy fails to build loses its
                    // previous entry instead of keeping it.
                    _prefixMapVirtualProxy.Clear();

                    foreach (var virtualProxyConfig in virtualProxyConfigurations)
                    {
                        // The prefix is only lower-cased here, not URL-decoded; lookups decode the
                        // request prefix instead.
                        string prefix = virtualProxyConfig.Prefix.ToLowerInvariant();
                        IVirtualProxy virtualProxy;
                        try
                        {
                            // The factory is resolved from the given settings scope for each
                            // config, so each proxy is built with that scope's registrations.
                            virtualProxy = _scopedFactory.Resolve<Func<VirtualProxyConfig, IVirtualProxy>>( currentSettingsScope ).Invoke( virtualProxyConfig );
                        }
                        catch ( Exception ex )
                        {
                            _systemLog.Error( "Failed to create virtual proxy with prefix:" + prefix, ex );
                            continue;
                        }
                        // The indexer overwrites, so two configs whose prefixes differ only in
                        // case share one key and the later one wins.
                        _prefixMapVirtualProxy[prefix] = virtualProxy;
                        _systemLog.InfoFormat( "Added {0}virtual proxy path '{1}'",
                            virtualProxy.Settings.DefaultVirtualProxy ? "default " : string.Empty, virtualProxy.Settings.Prefix );
                    }
                }
            );
        }

        #endregion
    }
    #endregion
}
