/*
 * Declares a disposable lookup of IVirtualProxy instances by prefix, a listing of all prefixes,
 * and a rebuild from VirtualProxyConfig entries within a given settings scope.
 */
using Proxy.Domain.Model;
using Proxy.Ioc;
using System;
using System.Collections.Generic;

namespace Proxy.Settings
{
    public interface IVirtualProxyRepository : IDisposable
    {
        IVirtualProxy GetProxyFromPrefix(string prefix);
        bool ContainsPrefix(string prefix);
        IList<string> GetAllPrefixes();
        void UpdateRepository(IEnumerable<VirtualProxyConfig> virtualProxyConfigurations,
            ITreeLifetimeScope currentSettingsScope);
    }
}
