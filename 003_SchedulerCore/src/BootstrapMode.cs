/*
 * Command-line bootstrap action; any value other than None makes the node standalone.
 */
namespace Scheduler.Core
{
    public enum BootstrapMode
    {
        None = 0,
        Install = 1,
        Uninstall = 2
    }
}
