using System;

namespace Proxy.Util
{
    /// <summary>
    /// Runs a poll action at an interval until disposed.
    /// </summary>
    public interface IPollTimer : IDisposable
    {
    }
}
