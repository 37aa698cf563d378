/*
 * Declares three methods: Run takes main's arguments, RunCore further arguments, StopCore none.
 */
namespace Proxy
{
    public interface IRunner
    {
        void Run(string[] mainArgs);
        void RunCore(string[] args);
        void StopCore();
    }
}
