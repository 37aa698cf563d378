/*
 * Declares fetching the full proxy settings and the local ServerNodeConfiguration.
 */
using Proxy.Domain.Model;

namespace Proxy.Settings
{
    public interface ISettingsHandler
    {
        IProxySettings RetrieveSettings();
        ServerNodeConfiguration RetrieveLocalServerNodeConfiguration();
    }
}
