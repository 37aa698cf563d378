/*
 * Creates directory nodes and searchers through virtual methods. Each one wraps a new
 * DirectoryEntry or DirectorySearcher, and NewSearcher searches from the node's Entry.
 */
using System.DirectoryServices;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class LDAPInstantiator
    {
        public virtual LDAPNode NewNode(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            return new LDAPNode(new DirectoryEntry(path, username, password, authenticationType));
        }

        public virtual LDAPSearcher NewSearcher(LDAPNode searchRoot, string filter, string[] propertiesToLoad, SearchScope searchScope)
        {
            return new LDAPSearcher(new DirectorySearcher(searchRoot.Entry, filter, propertiesToLoad, searchScope));
        }
    }
}
