/*
 * Entry point that runs with command-line args, runs in standalone mode, or stops.
 */
namespace Proxy.Core
{
    public interface IQPSMain
    {
        void Run(string[] args);
        void StandaloneMode();
        void Stop();
    }
}
