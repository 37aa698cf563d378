/*
 * Runs bootstrap work and reports whether the process is in bootstrap mode.
 */
namespace Proxy.Bootstrap
{
    public interface IBootstrapHandler
    {
        void Bootstrap();

        bool IsInBootstrapMode();
    }
}
