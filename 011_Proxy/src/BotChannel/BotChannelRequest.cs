/*
 * Decides whether an incoming proxy connection is a bot channel call, and forwards it to a local
 * bot channel service. IsAzureBotRequest takes the bearer token from the Authorization header and
 * passes the decoded token to the injected validator. IsBotChannelServiceRunning probes the
 * service at a fixed HTTPS endpoint. ForwardRequestToBotChannelService opens a stream to that same
 * endpoint and lets the request handler relay the request and the response. The endpoint is built
 * once in the constructor, and the IBotUtils instance is shared with the validator.
 */
using System;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using Proxy.Core.Connection;
using Proxy.Settings;
using Proxy.Util;
using Garvovex.Sense.Logging;

namespace Proxy.BotChannel
{
    public class BotChannelRequest : IBotChannelRequest
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _auditLog;
        private readonly IBotUtils _botUtils;
        private readonly IBotJwtValidator _botJwtValidator;
        private readonly IBotRequestHandler _botRequestHandler;
        private readonly string botChannelUri;
        /// <summary>
        /// The port comes from the BotChannelServicePort app setting and falls back to 4954 only
        /// when that key is absent.
        /// </summary>
        private readonly string port = ConfigurationManager.AppSettings["BotChannelServicePort"] ?? "4954";

        public BotChannelRequest(IQSLogManager logManager, IBotUtils botUtils, 
            IBotJwtValidator botJwtValidator, IBotRequestHandler botRequestHandler, IProxyConfiguration proxyConfiguration)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }

            _auditLog = logManager.GetLogger(Facility.QPSAudit, _declaringType);
            _botUtils = botUtils;
            _botJwtValidator = botJwtValidator;
            _botRequestHandler = botRequestHandler;
            botChannelUri = "https://" + proxyConfiguration.ProxySettings.ProxyService.ServerNodeConfiguration.HostName + ":" + port + "/api/messages";
        }

        public bool IsAzureBotRequest(IConnectionData connectionData)
        {
            try
            {
                // A null result means no usable bearer token was found, so the method falls
                // through to false.
                var token = GetToken(connectionData);
                if (!string.IsNullOrEmpty(token))
                {
                    // If the token text is malformed, this constructor throws; the catch below
                    // turns that into a warning and a false result.
                    var jwtToken = new JwtSecurityToken(token);
                    return _botJwtValidator.ValidateClaims(connectionData, jwtToken);
                }
            }
            catch (Exception exception)
            {
                _auditLog.Warn(new AuditLogData(connectionData), $"No valid JWT token found in the HTTP Authorization header {exception.Message}");
            }
            return false;
        }

        public bool IsBotChannelServiceRunning(IConnectionData connectionData)
        {
            if (_botUtils.IsBotChannelServiceRunning(botChannelUri))
            {
                return true;
            }
            _auditLog.Info(new AuditLogData(connectionData), "Bot Channel Service is not running.");
            return false;
        }

        public void ForwardRequestToBotChannelService(IConnectionData connectionData, Action<Exception> onError)
        {
            try
            {
                connectionData.AsyncStreamFactory.CreateStreamToServer(new Uri(botChannelUri), connectionData, stream =>
                {
                    // The server stream is attached to the connection before the handler runs,
                    // because the handler reaches the server through connectionData and is not
                    // given the stream directly.
                    connectionData.SetTargetStream(stream);
                    
                    _botRequestHandler.ForwardRequestReturnResponse(connectionData);
                }, 
             onError);
            }
            catch (Exception e)
            {
                // While IsAppIdSet is true, an empty AppId makes BotJwtValidator reject the
                // audience of every later token.
                _botUtils.AppId = string.Empty;
                // Only the inner exception's message is logged here; failures reported
                // asynchronously go to onError instead of reaching this catch.
                _auditLog.Error(new AuditLogData(connectionData), "Error Forwarding bot request " + e.InnerException?.Message);
            }
        }

        private string GetToken(IConnectionData connectionData)
        {
            if (connectionData.Request.Headers.ContainsKey("Authorization"))
            {
                var bearerValue = connectionData.Request.Headers["Authorization"];
                if (bearerValue.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix match ignores case, so "bearer abc" yields "abc". A header that
                    // is just "Bearer" leaves an empty token and logs a warning.
                    var token = bearerValue.Substring("Bearer".Length).Trim();
                    if (!string.IsNullOrEmpty(token))
                    {
                        return token;
                    }
                    _auditLog.Warn(new AuditLogData(connectionData), "No valid JWT token found in the HTTP Authorization header");
                }
            }
            return null;
        }
    }
}
