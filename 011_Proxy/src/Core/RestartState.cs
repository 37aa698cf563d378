/*
 * Internal restart states: NotStarted, Started, Restarted and RestartChecked.
 */
namespace Proxy.Core
{
    internal enum RestartState
    {
        NotStarted,
        Started,
        Restarted,
        RestartChecked
    }
}
