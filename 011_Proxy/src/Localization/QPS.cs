/*
 * Holds every message as a static string property and serves them through a ResourceManager that
 * finds a property by name via reflection. Text is fixed English whatever culture is asked for.
 * Messages with {0} or {1} are composite format strings, filled in with string.Format by whoever
 * reads them.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Proxy.Localization
{
    /// <summary>
    /// The proxy's user-facing messages (English). ResourceManager looks them up by name, as the
    /// %%identifier%% tokens of the HTML pages do.
    /// </summary>
    internal static class QPS
    {
        /// <summary>
        /// Created once for the type; every lookup goes through reflection over this class's public
        /// static properties.
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new PropertyResourceManager();

        /// <summary>
        /// Reason phrases named by their status code, so a code maps to a name by appending it: 404
        /// gives proxy_communication_http_reason_phrase_404.
        /// </summary>
        public static string proxy_communication_http_reason_phrase_200 => "OK";
        public static string proxy_communication_http_reason_phrase_204 => "No Content";
        public static string proxy_communication_http_reason_phrase_400 => "Bad Request";
        public static string proxy_communication_http_reason_phrase_403 => "Forbidden";
        public static string proxy_communication_http_reason_phrase_404 => "Not Found";
        public static string proxy_communication_http_reason_phrase_405 => "Method Not Allowed";
        public static string proxy_communication_http_reason_phrase_500 => "Internal Server Error";
        /// <summary>
        /// A longer 403 text, kept apart from the plain 403 phrase.
        /// </summary>
        public static string proxy_communication_http_reason_phrase_403_verb_must_be_get => "Forbidden: only GET is allowed here.";
        public static string proxy_communication_http_supportmessage => "If the problem remains, contact your system administrator.";
        /// <summary>
        /// {0} takes the target of the failed connection, e.g. string.Format with "engine:4747"
        /// gives "Could not establish a connection to engine:4747.".
        /// </summary>
        public static string proxy_communication_httpchannel_could_not_establish_connection => "Could not establish a connection to {0}.";
        /// <summary>
        /// The WebSocket texts below cover stream disposal, handshake (accept key, version,
        /// acceptance), closed-socket reads and sends, reserved bits, and the masking rule in both
        /// directions: client frames must be masked, server frames must not.
        /// </summary>
        public static string proxy_communication_streams_websocket_disposed => "The WebSocket stream has been disposed.";
        public static string proxy_communication_websocketprotocol_bad_response_key => "The WebSocket handshake response has a bad accept key.";
        public static string proxy_communication_websocketprotocol_bad_version => "The WebSocket protocol version is not supported.";
        public static string proxy_communication_websocketprotocol_close => "The WebSocket connection was closed.";
        public static string proxy_communication_websocketprotocol_connection_not_accepted => "The WebSocket connection was not accepted.";
        public static string proxy_communication_websocketprotocol_no_mask => "A WebSocket frame from the client was not masked.";
        public static string proxy_communication_websocketprotocol_read_on_closed => "Cannot read from a closed WebSocket.";
        public static string proxy_communication_websocketprotocol_rsv_set => "A reserved bit is set in a WebSocket frame.";
        public static string proxy_communication_websocketprotocol_send_on_closed => "Cannot send on a closed WebSocket.";
        public static string proxy_communication_websocketprotocol_unexpected_mask => "A WebSocket frame from the server was masked.";
        /// <summary>
        /// {0} takes the result code, e.g. 3 gives "Access denied (result code 3).".
        /// </summary>
        public static string proxy_core_access_request_denied => "Access denied (result code {0}).";
        public static string proxy_core_access_request_failed => "The access request failed.";
        public static string proxy_core_unable_to_authenticate_request => "Unable to authenticate the request.";
        /// <summary>
        /// Two placeholders, in order: {0} the request type, {1} the URI.
        /// </summary>
        public static string proxy_core_unknown_route_type => "Unknown route type for request type {0} and URI {1}.";
        public static string proxy_core_unknown_request_type => "Unknown request type.";
        public static string proxy_malformed_http_request_header => "Malformed HTTP request header.";
        public static string proxy_malformed_http_response_header => "Malformed HTTP response header.";
        public static string proxy_sessionestablishment_authentication_bad_header_user => "The user given in the header is not valid.";
        public static string proxy_sessionestablishment_authentication_bad_jwt => "The JWT is not valid for virtual proxy '{0}'.";
        public static string proxy_sessionestablishment_authentication_bad_saml_response => "The SAML response is not valid for virtual proxy '{0}'.";
        /// <summary>
        /// {0} is the ticket presented and {1} the stored one, so the two ids appear side by side.
        /// </summary>
        public static string proxy_sessionestablishment_authentication_bad_ticket => "Ticket '{0}' does not match the stored ticket '{1}'.";
        public static string proxy_sessionestablishment_authentication_duplicate_ticket => "A ticket with the same id already exists.";
        public static string proxy_sessionestablishment_authentication_header_pattern_mismatch => "The header value does not match the pattern '{0}'.";
        public static string proxy_sessionestablishment_authentication_service_account_not_allowed => "Service accounts are not allowed to log in.";
        /// <summary>
        /// {0} is the session id asked for, {1} the id the session module returned.
        /// </summary>
        public static string proxy_sessionestablishment_authentication_session_handler_returned_bad_session => "Asked for session '{0}' but the session module returned session '{1}'.";
        public static string proxy_sessionestablishment_authentication_several_cookies_identical_cookies_received => "Several session cookies with the same name were received.";
        /// <summary>
        /// The sessionestablishment texts from here take the target type, host or app name in {0}
        /// where they have a placeholder.
        /// </summary>
        public static string proxy_sessionestablishment_bad_repository_target_type => "Bad repository target type '{0}'.";
        public static string proxy_sessionestablishment_bad_repository_uri_format => "Bad repository URI for host '{0}'.";
        public static string proxy_sessionestablishment_cannot_handle_target_type => "Cannot handle target type '{0}'.";
        public static string proxy_sessionestablishment_failed_getting_engines_from_load_balancing => "Failed to get engines from load balancing for app '{0}'.";
        public static string proxy_sessionestablishment_failed_getting_engines_from_repository => "Failed to get engines from the repository for app '{0}'.";
        public static string proxy_sessionestablishment_failed_getting_servernode_from_repository => "Failed to get the server node from the repository.";
        public static string proxy_sessionestablishment_http_header_too_large => "The HTTP header is too large.";
        public static string proxy_sessionestablishment_load_balancing_app_not_enabled => "App '{0}' is not enabled.";
        /// <summary>
        /// {0} is the app asked for, {1} the app named in the load balancing answer.
        /// </summary>
        public static string proxy_sessionestablishment_load_balancing_bad_appname => "Asked for app '{0}' but load balancing answered for app '{1}'.";
        public static string proxy_sessionestablishment_load_balancing_no_engines_for_app => "No engines are available for app '{0}'.";
        public static string proxy_sessionestablishment_missing_server_node_id_in_request => "The request lacks a server node id.";
        public static string proxy_sessionestablishment_parsing_unknown_url => "Unknown URL.";
        public static string proxy_sessionestablishment_unknown_request_type_cannot_open_communication => "Unknown request type '{0}': cannot open communication.";
        public static string proxy_sessionestablishment_unknown_user => "Unknown user.";
        public static string proxy_sessionestablishment_websocket_origin_not_allowed => "The WebSocket origin is not allowed.";
        public static string proxy_settings_saml_multiple_idp_sso_descriptors => "The SAML IdP metadata holds more than one IDPSSODescriptor.";
        /// <summary>
        /// {0} and {1} both describe the prefix that was not found; the caller decides what each
        /// holds.
        /// </summary>
        public static string proxy_settings_unknown_prefix => "Unknown virtual proxy prefix '{0}' ('{1}').";

        /// <summary>Looks a message up by the name of its property; unknown names give null.</summary>
        private sealed class PropertyResourceManager : ResourceManager
        {
            /// <summary>
            /// The culture-free overload is sent to the culture overload with null, so both answer
            /// alike.
            /// </summary>
            public override string GetString(string name) => GetString(name, null);

            /// <summary>
            /// Only a public static property of type string yields text; anything else gives null.
            /// Lookup is case-sensitive. Example: "proxy_communication_http_reason_phrase_404"
            /// gives "Not Found", while "ResourceManager" exists but is not a string, so null.
            /// </summary>
            public override string GetString(string name, CultureInfo culture) =>
                typeof(QPS).GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.PropertyType == typeof(string)
                    ? (string)typeof(QPS).GetProperty(name, BindingFlags.Public | BindingFlags.Static).GetValue(null)
                    : null;
        }
    }
}
