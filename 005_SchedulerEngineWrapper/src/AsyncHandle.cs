/*
 * Carries an internal string that links a reload to its progress queries.
 */
namespace Scheduler.EngineWrapper
{
    public class AsyncHandle
    {
        public AsyncHandle(string handle)
        {
            Handle = handle;
        }
        internal string Handle { get; }
    }
}
