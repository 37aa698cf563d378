// Stand-in for the maker's shared framework: a once-only guard for Dispose methods.
using System.Threading;

namespace Garvovex.Sense.ExtendedFramework
{
    public sealed class DisposeLock
    {
        private int _disposed;

        /// <summary>
        /// False on the first read, which marks the owner disposed; true on every later read. A
        /// Dispose that starts with "if (lock.Disposed) return;" so runs its body once.
        /// </summary>
        public bool Disposed => Interlocked.Exchange(ref _disposed, 1) != 0;
    }
}
