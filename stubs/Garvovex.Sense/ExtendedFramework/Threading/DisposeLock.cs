// Stand-in for the maker's shared framework: a once-only dispose guard. Reading Disposed marks the owner as
// disposed and tells whether it already was, so only the first Dispose call goes on.
using System.Threading;

namespace Garvovex.Sense.ExtendedFramework
{
    public class DisposeLock
    {
        private int _disposed;

        public bool Disposed => Interlocked.Exchange(ref _disposed, 1) == 1;

        public bool IsDisposed => Volatile.Read(ref _disposed) == 1;
    }
}
