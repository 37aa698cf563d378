/*
 * Marks the process as started and answers whether it restarted recently.
 */
namespace Proxy.Core
{
    public interface IRestartStateMachine
    {
        bool CheckIfRecentlyRestarted();
        void SetStarted();
    }
}
