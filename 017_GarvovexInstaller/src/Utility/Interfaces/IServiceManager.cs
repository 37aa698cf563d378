using System.Collections.Generic;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IServiceManager
    {
        /// <summary>Stops the running ones among the services; returns those it stopped.</summary>
        List<string> StopServices(IEnumerable<string> serviceNames);

        /// <summary>Returns the services that could not be started.</summary>
        List<string> StartServices(IEnumerable<string> serviceNames);
    }
}
