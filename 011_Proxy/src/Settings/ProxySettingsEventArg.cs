/*
 * Event data that carries a settings object. The constructor rejects null and the setter is
 * private, so handlers can read ProxySettings without a null check.
 */
using System;

namespace Proxy.Settings
{
    public class ProxySettingsEventArg : EventArgs
    {
        public IProxySettings ProxySettings { get; private set; }

        public ProxySettingsEventArg(IProxySettings proxySettings)
        {
            if (proxySettings == null)
            {
                throw new ArgumentNullException(nameof(proxySettings));
            }

            ProxySettings = proxySettings;
        }
    }
}
