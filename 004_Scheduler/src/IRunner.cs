/*
 * Entry-point contracts: running and stopping the core, plus a standalone mode switch.
 */
namespace Scheduler
{
    public interface IRunner
    {
        void Run(string[] mainArgs);
        void RunCore(string[] args);
        void StopCore();
    }

    public interface IMain
    {
        void Run(string[] mainArgs);
        void SetAsStandalone();
        void Stop();
    }
}
