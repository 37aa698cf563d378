// Stand-in for the maker's shared framework: fills in the X-Garvovex-Security, -User and
// -ProxySession headers that tell a back end who is calling, from where and under what licence.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvovex.Sense.Communication.Communication.Header;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Garvovex.Sense.Communication.Communication.Security
{
    /// <summary>What is known of the client beyond its user: its browser and address.</summary>
    public class ClientEnvironmentParameters
    {
        public ClientEnvironmentParameters(string userAgent, string clientHost)
        {
            UserAgent = userAgent ?? string.Empty;
            ClientHost = clientHost ?? string.Empty;
        }

        public string UserAgent { get; }

        public string ClientHost { get; }
    }

    public static class SecurityHeaderHelper
    {
        public const string SECURITY_HEADER = "X-Garvovex-Security";
        public const string USER_HEADER = "X-Garvovex-User";
        public const string PROXY_SESSION_HEADER = "X-Garvovex-ProxySession";

        public enum LicenseContextEnum
        {
            None,
            Analytics,
            LoginAccess,
            ConnectLogin,
            ConnectRequest,
            SessionAccess
        }

        /// <summary>
        /// Sets X-Garvovex-Security to "Key=value; Key=value; ...", values URL-escaped: SecureRequest,
        /// Context (the subpath), RequestType, LicenseContext, UserSessionBased, StandaloneMode when
        /// given, UserAgent and ClientIp when the environment is given, then one pair per user attribute.
        /// </summary>
        public static void SetSecurity(HeaderContainer headers, bool secureRequest, ProxySubpath subpath, ProxyRequestType requestType,
            ClientEnvironmentParameters clientEnvironment, IEnumerable<Tuple<string, string>> userAttributes,
            LicenseContextEnum licenseContext, bool userSessionBased, bool? standaloneMode)
        {
            if (headers == null) throw new ArgumentNullException(nameof(headers));
            var pairs = new List<KeyValuePair<string, string>>
            {
                Pair("SecureRequest", secureRequest ? "true" : "false"),
                Pair("Context", subpath.ToUserString()),
                Pair("RequestType", requestType.ToString()),
                Pair("LicenseContext", licenseContext.ToString()),
                Pair("UserSessionBased", userSessionBased ? "true" : "false")
            };
            if (standaloneMode.HasValue)
            {
                pairs.Add(Pair("StandaloneMode", standaloneMode.Value ? "true" : "false"));
            }
            if (clientEnvironment != null)
            {
                pairs.Add(Pair("UserAgent", clientEnvironment.UserAgent));
                pairs.Add(Pair("ClientIp", clientEnvironment.ClientHost));
            }
            foreach (var attribute in userAttributes ?? Enumerable.Empty<Tuple<string, string>>())
            {
                pairs.Add(Pair(attribute.Item1, attribute.Item2));
            }
            headers[SECURITY_HEADER] = Join(pairs);
        }

        /// <summary>Sets X-Garvovex-User ("UserDirectory=DIR; UserId=ID") and X-Garvovex-ProxySession (the session id).</summary>
        public static void SetUser(HeaderContainer headers, string userDirectory, string userId, string sessionId)
        {
            if (headers == null) throw new ArgumentNullException(nameof(headers));
            headers[USER_HEADER] = HttpConstants.GenerateUserHeaderValue(userDirectory, userId);
            if (!string.IsNullOrEmpty(sessionId))
            {
                headers[PROXY_SESSION_HEADER] = sessionId;
            }
        }

        private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value ?? string.Empty);

        private static string Join(IEnumerable<KeyValuePair<string, string>> pairs)
        {
            var sb = new StringBuilder();
            foreach (var pair in pairs)
            {
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(Uri.EscapeDataString(pair.Key ?? string.Empty)).Append('=').Append(Uri.EscapeDataString(pair.Value));
            }
            return sb.ToString();
        }
    }
}
