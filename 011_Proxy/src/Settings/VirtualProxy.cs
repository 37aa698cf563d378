/*
 * Builds the runtime objects of one virtual proxy from its configuration. After null-checking
 * every dependency, the constructor picks in-memory or REST-backed session and load-balancing
 * clients. The choice depends on whether the configured module base URI is empty. It then wraps
 * the session client and parses the extra response headers. Only the authentication helper that
 * matches the configured method is created. A module URI that fails to parse is logged and becomes
 * null, and a malformed header setting becomes an empty collection, so neither stops construction.
 * Every exposed property is set here and has a private setter.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Text.RegularExpressions;
using Proxy.Core.Connection;
using Proxy.DefaultModules.LoadBalancing;
using Proxy.DefaultModules.Session;
using Proxy.Domain.Model;
using Proxy.Monitoring;
using Proxy.SessionEstablishment;
using Proxy.SessionEstablishment.Authentication;
using Proxy.SessionEstablishment.Authentication.JWT;
using Proxy.SessionEstablishment.Authentication.SAML;
using Proxy.SessionEstablishment.Parsing;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.ExtendedFramework.Collections;
using Garvovex.Sense.Logging;

namespace Proxy.Settings
{
    public class VirtualProxy : IVirtualProxy
    {
        #region Constants

        /// <summary>
        /// CreateDynamicHeaderAuthenticationCache puts these names into the pattern as named groups
        /// in place of $ud and $id.
        /// </summary>
        public const string USERDIRECTORY_CAPTUREGROUP = "ud";
        public const string USERID_CAPTUREGROUP = "id";
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        /// <summary>
        /// The escaped dollar sign matches literally, and IgnoreCase means $UD or $Id are replaced
        /// too.
        /// </summary>
        private static readonly Regex _reformatHeaderAuthenticationPatternUserDirectory = new Regex("\\$ud", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex _reformatHeaderAuthenticationPatternUserId = new Regex("\\$id", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        #endregion

        #region Private variables

        private readonly IHttpHeaderParser _httpHeaderParser;
        private readonly IQSLog _systemLog;

        #endregion

        #region Constructor
        
        public VirtualProxy(
            VirtualProxyConfig settings,
            IHttpHeaderParser httpHeaderParser,
            IQSLogManager logManager,
            Func<IVirtualProxy, Uri, ISessionRestClient> restSessionClientProvider,
            Func<IMemorySession> memorySessionProvider,
            Func<IVirtualProxy, ISessionClient, ISessionClientHandler> sessionClientWrapperProvider,
            Func<Uri, ILoadBalancingRestClient> restLoadBalancingClientProvider,
            IEngineLoadBalancingHandler engineLoadBalancingHandler,
            IPrintingLoadBalancingHandler printingLoadBalancingHandler,
            Func<IMemoryLoadBalancing> memoryLoadBalancingProvider,
            ITicketValidator ticketValidator,
            Func<IVirtualProxy, ISamlAuthenticationHandler> samlAuthenticationHandlerProvider,
            Func<IVirtualProxy, IJwtAuthenticationHandler> jwtAuthenticationHandlerProvider,
            IMimeTypeHelper mimeTypeHelper,
            IConnectionRegistry connectionRegistry)

        {
            if(settings == null)
                throw new ArgumentNullException("settings");
            if(httpHeaderParser == null)
                throw new ArgumentNullException("httpHeaderParser");
            if ( logManager == null )
                throw new ArgumentNullException( "logManager" );
            if(restSessionClientProvider == null)
                throw new ArgumentNullException("restSessionClientProvider");
            if(memorySessionProvider == null)
                throw new ArgumentNullException("memorySessionProvider");
            if ( sessionClientWrapperProvider == null )
                throw new ArgumentNullException( "sessionClientWrapperProvider" );
            if ( restLoadBalancingClientProvider == null )
                throw new ArgumentNullException( "restLoadBalancingClientProvider" );
            if(engineLoadBalancingHandler == null)
                throw new ArgumentNullException("engineLoadBalancingHandler");
            if (printingLoadBalancingHandler == null)
                throw new ArgumentNullException("printingLoadBalancingHandler");
            if ( memoryLoadBalancingProvider == null )
                throw new ArgumentNullException( "memoryLoadBalancingProvider" );
            if ( ticketValidator == null )
                throw new ArgumentNullException( "ticketValidator" );
            if ( samlAuthenticationHandlerProvider == null )
                throw new ArgumentNullException( "samlAuthenticationHandlerProvider" );
            if ( jwtAuthenticationHandlerProvider == null )
                throw new ArgumentNullException( "jwtAuthenticationHandlerProvider" );
            if ( mimeTypeHelper == null )
                throw new ArgumentNullException( "mimeTypeHelper" );
            if(connectionRegistry == null)
                throw new ArgumentNullException("connectionRegistry");

            MimeTypeHelper = mimeTypeHelper;
            ConnectionRegistry = connectionRegistry;
            TicketValidator = ticketValidator;
            _httpHeaderParser = httpHeaderParser;
            _systemLog = logManager.GetLogger( Facility.System, _declaringType );
            Settings = settings;
            EngineLoadBalancingHandler = engineLoadBalancingHandler;
            PrintingLoadBalancingHandler = printingLoadBalancingHandler;
            // An empty SessionModuleBaseUri selects the in-memory session store; otherwise a REST
            // client for the session module is used.
            ISessionClient sessionClient;
            if ( string.IsNullOrEmpty( settings.SessionModuleBaseUri ) )
            {
                sessionClient = memorySessionProvider();
            }
            else
            {
                // If the base URI is set but cannot be parsed, this is null and the REST provider
                // is still called with that null.
                var sessionModuleUri = CreateModuleUri( settings.SessionModuleBaseUri, "session" );
                // The providers receive this instance while it is still being built; properties
                // assigned further down are still null at this point.
                sessionClient = restSessionClientProvider( this, sessionModuleUri );
            }

            // The session client has already been chosen, but the load-balancing client, redirect
            // URI, headers and authentication helpers are not yet assigned when the wrapper is
            // created.
            SessionClient = sessionClientWrapperProvider( this, sessionClient );
            // Same choice for load balancing: an empty base URI selects the in-memory
            // implementation.
            if ( string.IsNullOrEmpty( settings.LoadBalancingModuleBaseUri ) )
            {
                EngineLoadBalancingClient = memoryLoadBalancingProvider();
            }
            else
            {
                var sessionModuleUri = CreateModuleUri( settings.LoadBalancingModuleBaseUri, "load balancing" );
                EngineLoadBalancingClient = restLoadBalancingClientProvider( sessionModuleUri );
            }
            // No fallback object is created here: an empty or unparseable redirect setting leaves
            // this property null.
            AuthenticationModuleRedirectUri = CreateModuleUri( settings.AuthenticationModuleRedirectUri, "authentication" );
            // The prefix is used only in the warning logged when parsing fails.
            AdditionalResponseHeaders = Parse( settings.AdditionalResponseHeaders, settings.Prefix );
            // All three checks test the same value, so at most one authentication helper is
            // created.
            if ( Settings.AuthenticationMethod == AuthenticationMethodEnum.HeaderDynamicUserDirectory )
            {
                HeaderAuthenticationDictionary = CreateDynamicHeaderAuthenticationCache();
            }

            if ( Settings.AuthenticationMethod == AuthenticationMethodEnum.SAML )
            {
                SamlAuthenticationHandler = samlAuthenticationHandlerProvider( this );
            }

            if ( Settings.AuthenticationMethod == AuthenticationMethodEnum.JWT )
            {
                JwtAuthenticationHandler = jwtAuthenticationHandlerProvider( this );
            }
        }

        /// <summary>
        /// The false flag goes to the parser unchanged. Only HttpHeaderParserException is caught;
        /// it is logged with the proxy prefix and replaced by an empty collection. Any other
        /// exception escapes the constructor.
        /// </summary>
        private NameValueCollection Parse( string additionalHeaders, string prefix )
        {
            try
            {
                return _httpHeaderParser.Parse( additionalHeaders, false );
            }
            catch ( HttpHeaderParserException ex )
            {
                _systemLog.Warn( "The setting additionalResponseHeaders for virtualproxy " + prefix + " is misformed in the repository", ex );
                return new NameValueCollection();
            }
        }

        /// <summary>
        /// Returns null for empty input or for a string Uri rejects. E.g. the relative "auth/login"
        /// throws UriFormatException, which is logged naming the module and turned into null.
        /// </summary>
        private Uri CreateModuleUri( string path, string module )
        {
            if ( string.IsNullOrEmpty( path ) )
                return null;

            try
            {
                return new Uri( path );
            }
            catch ( UriFormatException ex )
            {
                _systemLog.Error( "Failed to create uri from string: " + path + ", using default " + module + " module", ex );
                return null;
            }
        }

        /// <summary>
        /// Turns the dynamic setting into a regex with named groups, e.g. "$ud\$id" becomes
        /// "(?&lt;ud&gt;.+)\\(?&lt;id&gt;.+)".
        /// </summary>
        private RegexConcurrentDictionary CreateDynamicHeaderAuthenticationCache()
        {
            // Only the placeholders, and a single backslash directly before one, are rewritten;
            // other regex characters in the setting stay active in the pattern.
            string setting = Regex.Replace( Settings.HeaderAuthenticationDynamicUserDirectory, @"(?<!\\)\\(?=\$(?:ud|id))", @"\\", RegexOptions.IgnoreCase );
            // For the setting "$ud\$id", the escape step gives "$ud\\$id", and this line turns it
            // into "(?<ud>.+)\\$id".
            string pattern = _reformatHeaderAuthenticationPatternUserDirectory.Replace( setting, "(?<" + USERDIRECTORY_CAPTUREGROUP + ">.+)" );
            // The result is "(?<ud>.+)\\(?<id>.+)". Because the first group is greedy, "A\B\C"
            // matches with ud "A\B" and id "C".
            pattern = _reformatHeaderAuthenticationPatternUserId.Replace( pattern, "(?<" + USERID_CAPTUREGROUP + ">.+)" );

            // Unless the setting supplies its own anchors, the pattern is unanchored and may match
            // part of a header value.
            return new RegexConcurrentDictionary( new Regex( pattern, RegexOptions.Compiled ) );
        }

        #endregion

        #region IVirtualProxy interface implementation

        public VirtualProxyConfig Settings { get; private set; }
        public ITicketValidator TicketValidator { get; private set; }
        public ILoadBalancingHandler EngineLoadBalancingHandler { get; private set; }
        public ILoadBalancingHandler PrintingLoadBalancingHandler { get; private set; }
        /// <summary>
        /// Set only for HeaderDynamicUserDirectory; null for every other authentication method.
        /// </summary>
        public IRegexConcurrentDictionary HeaderAuthenticationDictionary { get; private set; }
        public ILoadBalancingClient EngineLoadBalancingClient { get; private set; }
        public ISessionClientHandler SessionClient { get; private set; }
        /// <summary>
        /// Null when the redirect setting is empty or could not be parsed.
        /// </summary>
        public Uri AuthenticationModuleRedirectUri { get; private set; }
        public NameValueCollection AdditionalResponseHeaders { get; private set; }
        /// <summary>
        /// Null unless the authentication method is SAML.
        /// </summary>
        public ISamlAuthenticationHandler SamlAuthenticationHandler { get; private set; }
        /// <summary>
        /// Null unless the authentication method is JWT.
        /// </summary>
        public IJwtAuthenticationHandler JwtAuthenticationHandler { get; private set; }
        public IMimeTypeHelper MimeTypeHelper { get; private set; }
        public IConnectionRegistry ConnectionRegistry { get; private set; }
        #endregion
    }
}
