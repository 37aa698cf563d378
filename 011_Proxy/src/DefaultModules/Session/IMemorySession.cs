namespace Proxy.DefaultModules.Session
{
    /// <summary>
    /// The in-memory session module, used when a virtual proxy names no session module.
    /// </summary>
    public interface IMemorySession : ISessionClient
    {
    }
}
