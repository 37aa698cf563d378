/*
 * Wraps an LdapConnection to run one subtree search per call under the base DN, time limit and
 * size limit taken from the settings. SendRequest builds the request, sends it and wraps the reply
 * in an AdvancedLdapResponse. Disposal closes the wrapped connection once.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using Garvovex.Sense.UserDirectoryConnector;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class Connection : IDisposable
    {
        private const string SYNC_TIMEOUT = "500";
        private readonly string[] _flags;
        private readonly LdapConnection _ldapConnection;

        private readonly Logger _logger;
        private readonly string[] _props;
        private readonly Dictionary<string, UdcSetting> _settings;
        private bool _isDisposed;

        public Connection(LdapConnection ldapConnection, Dictionary<string, UdcSetting> settings,
            Logger logger, string[] flags, string[] props)
        {
            _ldapConnection = ldapConnection;
            _settings = settings;
            _logger = logger;
            _flags = flags;
            _props = props;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Errors during disposal are logged, not rethrown. If one occurs, _isDisposed stays false,
        /// so a later call tries again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (_isDisposed)
                    return;

                if (disposing)
                {
                    _ldapConnection?.Dispose();
                }

                _isDisposed = true;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Connection:Dispose:: Error: " + ex.Message + " @ " + ex.StackTrace);
            }
        }

        public virtual AdvancedLdapResponse SendRequest(string filter)
        {
            Log(LogType.Info, "AdvancedLDAP: Connection bound with props : " + string.Join(",", _props));
            // The "allprops" flag passes null attributes, which asks the server for all
            // attributes; otherwise only _props are requested.
            var searchRequest = CreateSearchRequest(_settings["baseDn"].Value, filter,
                _flags.Contains("allprops") ? null : _props,
                _settings["syncTimeout"].Value, _settings["pageSize"].Value);
            return new AdvancedLdapResponse((SearchResponse) _ldapConnection.SendRequest(searchRequest), _logger);
        }

        internal void Log(LogType type, string msg)
        {
            _logger?.Invoke(type, msg);
        }

        private SearchRequest CreateSearchRequest(string baseDn, string filter, string[] attributes, string syncTimeout,
            string pageSize)
        {
            var searchRequest = new SearchRequest(
                baseDn,
                filter,
                SearchScope.Subtree,
                attributes)
            {
                TimeLimit = new TimeSpan(0, 0, int.Parse(syncTimeout ?? SYNC_TIMEOUT))
            };
            // A blank pageSize leaves the request's default size limit; "1000" caps the result at
            // 1000 entries.
            if (!string.IsNullOrWhiteSpace(pageSize))
                searchRequest.SizeLimit = int.Parse(pageSize);
            Log(LogType.Info,
                "AdvancedLDAP: Initiating search on base DN " + baseDn + " with filter " + filter);
            return searchRequest;
        }
    }
}
