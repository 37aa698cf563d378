/*
 * Creates an AdvancedLdapSearcher from settings and logger; Init is virtual so subclasses can
 * return another searcher.
 */
using System.Collections.Generic;
using Garvovex.Sense.UserDirectoryConnector;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    public class AdvancedLdapInstantiator
    {
        public virtual AdvancedLdapSearcher Init(Dictionary<string, UdcSetting> settings, Logger logger)
        {
            return new AdvancedLdapSearcher(settings, logger);
        }
    }
}
