/*
 * Starts and stops listening for incoming requests.
 */
namespace Proxy.Core
{
    public interface IRequestListener
    {
        void Start();
        void Stop();
    }
}
