/*
 * Queries, starts and stops one Windows service by its name.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IServicesHelper
    {
        bool IsRunning(string serviceName);
        void Start(string serviceName);
        void Stop(string serviceName);
    }
}
