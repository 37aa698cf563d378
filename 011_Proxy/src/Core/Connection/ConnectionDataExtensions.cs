/*
 * Helpers over IConnectionData for managing the target stream and reading virtual proxy settings.
 * The synchronous SetTargetStream swaps the stream in and closes the old one. The asynchronous
 * overload decides whether a new connection is needed, creates it through the connection's stream
 * factory, then installs it with the synchronous overload before calling onComplete.
 * ResetTargetStream is that overload in forced-reconnect mode.
 */
namespace Proxy.Core.Connection
{
    using Proxy.Domain.Model;
    using SessionEstablishment.Authentication;
    using Garvovex.Sense.Communication.Communication;
    using Garvovex.Sense.Communication.Communication.Proxy;
    using System;
    using System.Text.RegularExpressions;
    using Proxy.Util;
    using Garvovex.Sense.Logging;

    public static class ConnectionDataExtensions
    {
        /// <summary>
        /// Closes any previous stream before replacing it, and keeps TargetStreamUri in step with
        /// the new stream's remote URI, or null.
        /// </summary>
        public static void SetTargetStream(this IConnectionData cd, AsyncStream stream)
        {
            var oldStream = cd.TargetStream;
            if (oldStream != null)
            {
                try
                {
                    if (cd.AuditLog != null && cd.AuditLog.IsDebugEnabled)
                    {
                        cd.AuditLog.DebugFormat("{0}.{1}, closing; {2} <-> {3}", "CD", "SetTargetStream", oldStream.LocalEndPoint, oldStream.RemoteEndPoint);
                    }

                    oldStream.Close();
                }
                catch (Exception ex)
                {
                    // we're closing the old stream only, best effort
                    if (cd.AuditLog != null && cd.AuditLog.IsDebugEnabled)
                    {
                        cd.AuditLog.Warn("Dispose of old stream (to be replaced) was not successful", ex);
                    }
                }
            }
            
            cd.TargetStream = stream;
            cd.TargetStreamUri = stream?.RemoteUri;
        }

        /// <summary>
        /// This is the last line of defence against reusing alive streams. Most places should be DestUri aware, and should
        /// either keep the existing stream or use this method to establish a new stream that is up-to-date with the client context.
        /// </summary>
        /// <param name="reuseStreamUri">Force reestablishing the target stream URI (keep host, port, alg etc but reset path, query, etc)</param>
        public static void SetTargetStream(this IConnectionData cd, Uri targetUri, Action onComplete, Action<Exception> onError, bool reuseStreamUri = false)
        {
            var currentStreamUri = cd.TargetStreamUri;
            if (cd.AuditLog != null && cd.AuditLog.IsDebugEnabled)
            {
                cd.AuditLog.DebugFormat("{0}.{1}; {2}, reuse = {3}, current = {4}", "CD", "SetTargetStream", targetUri, reuseStreamUri, currentStreamUri);
            }

            // Reconnects when forced or when the URI differs under Uri's equality operator. An
            // equal URI keeps the current stream.
            if (reuseStreamUri || targetUri != currentStreamUri)
            {
                if (reuseStreamUri)
                {
                    // A forced reconnect targets the current stream URI, reopening a fresh stream
                    // to the same place.
                    targetUri = currentStreamUri;
                }

                if (targetUri == null)
                {
                    // No target means no stream. The old one is closed and onComplete runs
                    // synchronously.
                    cd.SetTargetStream((AsyncStream)null);
                    if (cd.AuditLog != null && cd.AuditLog.IsDebugEnabled)
                    {
                        cd.AuditLog.DebugFormat("Stream was set to null on ConnectionData {0}", cd.ConnectionId);
                    }
                    onComplete();
                }
                else
                {
                    var streamFactory = cd.AsyncStreamFactory;
                    // On success the new stream is installed and the old one closed before
                    // onComplete. On failure onError runs and the existing stream stays.
                    streamFactory.CreateStreamToServer(
                        targetUri,
                        cd,
                        newStream =>
                        {
                            cd.SetTargetStream(newStream);
                            onComplete();
                        },
                        onError);
                }
            }
            else
            {
                onComplete();
            }
        }

        public static void ResetTargetStream(this IConnectionData cd, Action onComplete, Action<Exception> onError)
        {
            // Reopens to the current URI. If no stream URI is set, it just clears the stream.
            cd.SetTargetStream(null, onComplete, onError, true);
        }

        public static string AppName(this IConnectionData cd)
        {
            if (cd.Target == null)
            {
                return "<unknown>";
            }

            if (cd.Target.IsHubApp)
            {
                // Hub targets report the fixed hub name, not Target.App.
                return HubAppName;
            }

            return cd.Target.App;
        }

        public static bool AuthenticationModuleAllowed(this IConnectionData cd)
        {
            return cd.VirtualProxy.Settings.AuthenticationMethod == AuthenticationMethodEnum.Ticket ||
                   cd.VirtualProxy.Settings.AuthenticationMethod == AuthenticationMethodEnum.SAML;
        }

        public static bool WindowsAuthenticationEnabledClient(this IConnectionData cd)
        {
            // The user agent is tested as a regular expression match against the configured device
            // pattern.
            return Regex.IsMatch(cd.Request.UserAgent, cd.VirtualProxy.Settings.WindowsAuthenticationEnabledDevicePattern);
        }

        public static string GetSessionCookieName(this IConnectionData cd)
        {
            // Plain HTTP uses a separate cookie name. Example: "C" becomes "C-HTTP".
            return cd.SecureRequest ? cd.VirtualProxy.Settings.SessionCookieHeaderName : cd.VirtualProxy.Settings.SessionCookieHeaderName + "-HTTP";
        }

        /// <summary>
        /// Built once from the hub subpath with a "__" prefix.
        /// </summary>
        public static string HubAppName = "__" + ProxySubpaths.Map[ProxySubpath.HubApp].Subpath;
    }
}
