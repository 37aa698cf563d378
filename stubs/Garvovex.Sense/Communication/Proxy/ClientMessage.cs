// Stand-in for the maker's shared framework: the messages the proxy itself sends to a browser over
// its WebSocket (notifications and authentication details), as JSON-RPC 2.0 notifications.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garvovex.Sense.Communication.Communication.Proxy
{
    public enum ClientMessageMethod
    {
        None = 0,
        Unknown,
        AuthenticationInformation,
        LoginSuccessful,
        AccessDenied,
        LoginAccessDenied,
        NoCalSlotAvailable,
        UserDSingleAccessType,
        LoadEngineFailed,
        LoadEngineNotAvailable,
        IdentityChangeFailed,
        IdentityChangeNotAvailable,
        Logout,
        LogoutSession,
        LogoutSessionNotAvailable,
        OpeningSessionError,
        PrintingRequest,
        SsoLogin,
        ServerClose,
        ServerShutdown
    }

    public enum ClientNotificationSeverity
    {
        Info,
        Warning,
        Error,
        Critical
    }

    /// <summary>A message to the client: {"jsonrpc":"2.0","method":METHOD,"params":{...}}.</summary>
    public abstract class ClientMessage
    {
        protected ClientMessage(ClientMessageMethod method)
        {
            Method = method;
        }

        public ClientMessageMethod Method { get; }

        protected abstract IEnumerable<KeyValuePair<string, object>> Parameters { get; }

        public byte[] JsonBytes => Encoding.UTF8.GetBytes(ToJson());

        public string ToJson()
        {
            var sb = new StringBuilder();
            sb.Append("{\"jsonrpc\":\"2.0\",\"method\":");
            AppendValue(sb, Method.ToString());
            sb.Append(",\"params\":{");
            var first = true;
            foreach (var parameter in Parameters)
            {
                if (!first) sb.Append(',');
                first = false;
                AppendValue(sb, parameter.Key);
                sb.Append(':');
                AppendValue(sb, parameter.Value);
            }
            sb.Append("}}");
            return sb.ToString();
        }

        public override string ToString() => ToJson();

        private static void AppendValue(StringBuilder sb, object value)
        {
            switch (value)
            {
                case null:
                    sb.Append("null");
                    return;
                case bool b:
                    sb.Append(b ? "true" : "false");
                    return;
                case int i:
                    sb.Append(i.ToString(CultureInfo.InvariantCulture));
                    return;
            }
            var text = value is Guid g ? g.ToString("D") : Convert.ToString(value, CultureInfo.InvariantCulture);
            sb.Append('"');
            foreach (var c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    /// <summary>A notice to the user: what happened (the method), how bad it is and a text.</summary>
    public class ClientNotification : ClientMessage
    {
        public ClientNotification(ClientMessageMethod method, string message, ClientNotificationSeverity severity)
            : base(method)
        {
            Message = message ?? string.Empty;
            Severity = severity;
        }

        public string Message { get; }

        public ClientNotificationSeverity Severity { get; }

        protected override IEnumerable<KeyValuePair<string, object>> Parameters => new[]
        {
            new KeyValuePair<string, object>("severity", Severity.ToString()),
            new KeyValuePair<string, object>("message", Message)
        };
    }

    /// <summary>Who the client is logged in as, and where it logs in and out.</summary>
    public class ClientAuthenticationInformation : ClientMessage
    {
        public ClientAuthenticationInformation(Uri loginUri, Uri logoutUri, string message, string userDirectory, string userId, bool mustAuthenticate, Guid nodeId = default(Guid))
            : base(ClientMessageMethod.AuthenticationInformation)
        {
            LoginUri = loginUri;
            LogoutUri = logoutUri;
            Message = message;
            UserDirectory = userDirectory;
            UserId = userId;
            MustAuthenticate = mustAuthenticate;
            NodeId = nodeId;
        }

        public Uri LoginUri { get; }
        public Uri LogoutUri { get; }
        public string Message { get; }
        public string UserDirectory { get; }
        public string UserId { get; }
        public bool MustAuthenticate { get; }
        public Guid NodeId { get; }

        protected override IEnumerable<KeyValuePair<string, object>> Parameters => new[]
        {
            new KeyValuePair<string, object>("loginUri", LoginUri?.ToString()),
            new KeyValuePair<string, object>("logoutUri", LogoutUri?.ToString()),
            new KeyValuePair<string, object>("message", Message),
            new KeyValuePair<string, object>("userDirectory", UserDirectory),
            new KeyValuePair<string, object>("userId", UserId),
            new KeyValuePair<string, object>("mustAuthenticate", MustAuthenticate),
            new KeyValuePair<string, object>("nodeId", NodeId)
        };
    }
}
