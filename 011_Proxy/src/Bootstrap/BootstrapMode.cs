/*
 * Lists the three bootstrap modes: None, Install and Uninstall.
 */
namespace Proxy.Bootstrap
{
    public enum BootstrapMode
    {
        None,
        Install,
        Uninstall
    }
}
