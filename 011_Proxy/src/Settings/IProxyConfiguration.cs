/*
 * Holds the current IProxySettings and its ITreeLifetimeScope, applies new settings, and compares
 * candidate settings to report whether a bootstrap or restart is needed, with a separate flag for
 * a REST listen-port change.
 */
using Proxy.Ioc;

namespace Proxy.Settings
{
    public interface IProxyConfiguration
    {
        IProxySettings ProxySettings { get; }
        ITreeLifetimeScope CurrentSettingsScope { get; }
        void UpdateSettings(IProxySettings newSettings);
        bool IsBootstrapRequired(IProxySettings newSettings);
        bool IsRestartRequired(IProxySettings newSettings, out bool restListenPortChanged);
    }
}
