/*
 * Holds the original path and query of a proxied request and derives facts from the path: the app
 * identifier, whether the request is for the hub, and whether it polls for repository changes. The
 * app identifier is computed on first access and then cached.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Web;
using Garvovex.Sense.Communication.Communication.Proxy;

namespace Proxy.Core.Connection
{
    public sealed class Target
    {
        private const string POLL_QRS_CHANGE_REQUEST = "/qrs/notification/changes";

        /// <summary>
        /// The greedy leading ".*" makes the last "/app/" or "/appcontent/" segment win; group 2
        /// takes the text after it up to the next slash, question mark or backslash.
        /// </summary>
        private static readonly Regex _appRegex = new Regex(".*/(app|appcontent)/([^/\\?\\\\]*).*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Held per instance, so it only ever holds the one request path of this target.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _appMatches =
            new ConcurrentDictionary<string, string>();

        public Target(string originalRequestPathAndQuery = null)
        {
            OriginalRequestPathAndQuery = string.IsNullOrWhiteSpace(originalRequestPathAndQuery)
                ? string.Empty : originalRequestPathAndQuery;
            // Prefixing a dummy host lets Uri parse a relative value, and AbsolutePath then drops
            // the query. Example: "qrs/notification/changes?since=1" gives
            // "/qrs/notification/changes".
            OriginalRequestPath = new Uri("http://localhost/" +
                OriginalRequestPathAndQuery.TrimStart('/')).AbsolutePath;
        }

        public string App
        {
            get { return _appMatches.GetOrAdd(OriginalRequestPath, ComputeApp); }
        }

        public bool IsHubApp
        {
            // An empty App, meaning no app segment was found, counts as the hub, and so does the
            // name "enginedata".
            get { return string.IsNullOrEmpty(App) || string.Equals(App, "enginedata", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsQrsChangePoll
        {
            get { return OriginalRequestPath.StartsWith(POLL_QRS_CHANGE_REQUEST, StringComparison.OrdinalIgnoreCase); }
        }

        private static string ComputeApp(string originalRequestPath)
        {
            // The path is URL-decoded before matching, so "/app/my%20app" gives the App "my app".
            var match = _appRegex.Match(HttpUtility.UrlDecode(originalRequestPath ?? string.Empty));
            return match.Success ? match.Groups[2].Value : string.Empty;
        }

        public bool Validate { get; set; }
        public string OriginalRequestPath { get; }

        /// <summary>
        /// Request Path and Query part of the URL
        /// </summary>
        public string OriginalRequestPathAndQuery { get; }
    }
}
