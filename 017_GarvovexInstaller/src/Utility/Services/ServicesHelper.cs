/*
 * Passes each call for one named service straight to ServiceControlManager; IsRunning is true only
 * when the queried state is ServiceState.Running, so any other state counts as not running.
 */
using Garvovex.Installer.Utility.Interfaces;
using ServiceControl;

namespace Garvovex.Installer.Utility.Services
{
    /// <summary>The service control manager's operations on one service.</summary>
    public class ServicesHelper : IServicesHelper
    {
        public bool IsRunning(string serviceName)
        {
            return ServiceControlManager.QueryServiceStatus(serviceName) == ServiceState.Running;
        }

        public void Start(string serviceName)
        {
            ServiceControlManager.StartService(serviceName);
        }

        public void Stop(string serviceName)
        {
            ServiceControlManager.StopService(serviceName);
        }
    }
}
