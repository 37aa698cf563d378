using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    /// <summary>A search of the directory, over a DirectorySearcher.</summary>
    public class LDAPSearcher : IDisposable
    {
        private readonly DirectorySearcher _searcher;

        public LDAPSearcher(DirectorySearcher searcher)
        {
            _searcher = searcher;
        }

        public int PageSize
        {
            get => _searcher.PageSize;
            set => _searcher.PageSize = value;
        }

        public TimeSpan ClientTimeout
        {
            get => _searcher.ClientTimeout;
            set => _searcher.ClientTimeout = value;
        }

        /// <summary>Runs the search; the results are copied, so they stay readable after the searcher is disposed.</summary>
        public IEnumerable<LDAPResult> FindAll()
        {
            using (SearchResultCollection results = _searcher.FindAll())
            {
                return results.Cast<SearchResult>().Select(result => new LDAPResult(result)).ToList();
            }
        }

        public void Dispose()
        {
            DisposeConnected(_searcher);
        }

        /// <summary>
        /// Mono's LDAP library can race its own reader thread while disconnecting the connection of a
        /// search or an entry; the work on it is complete by then.
        /// </summary>
        internal static void DisposeConnected(IDisposable searcherOrEntry)
        {
            try
            {
                searcherOrEntry.Dispose();
            }
            catch (NullReferenceException)
            {
            }
        }
    }

    /// <summary>One entry found by a search: its path and the loaded properties.</summary>
    public class LDAPResult
    {
        public LDAPResult(SearchResult result)
        {
            Path = result.Path;
            Properties = new LDAPResultProperties(result.Properties);
        }

        public string Path { get; }

        public LDAPResultProperties Properties { get; }
    }

    /// <summary>The property values of a search result by property name (case-insensitive).</summary>
    public class LDAPResultProperties
    {
        private readonly Dictionary<string, IList<object>> _values = new Dictionary<string, IList<object>>(StringComparer.OrdinalIgnoreCase);

        public LDAPResultProperties(ResultPropertyCollection properties)
        {
            foreach (string name in properties.PropertyNames)
            {
                _values[name] = properties[name].Cast<object>().ToList();
            }
        }

        public bool Contains(string propertyName) => _values.ContainsKey(propertyName);

        public IList<object> this[string propertyName] => _values[propertyName];
    }
}
