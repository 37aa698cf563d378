using System;

namespace Proxy.DefaultModules.Session
{
    /// <summary>
    /// A session module reached over REST at a virtual proxy's SessionModuleBaseUri.
    /// </summary>
    public interface ISessionRestClient : ISessionClient, IDisposable
    {
    }
}
