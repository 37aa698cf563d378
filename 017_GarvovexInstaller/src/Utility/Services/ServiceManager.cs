/*
 * Stops and starts Windows services by name through IServicesHelper, logging each service it acts
 * on. Services already in the wanted state are skipped in both directions, and each method returns
 * a list of names for the caller.
 */
using System;
using System.Collections.Generic;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility.Services
{
    public class ServiceManager : IServiceManager
    {
        private readonly IServicesHelper _servicesHelper;

        public ServiceManager(IServicesHelper servicesHelper)
        {
            _servicesHelper = servicesHelper;
        }

        /// <summary>A service that cannot be stopped throws, so no file is touched while it runs.</summary>
        public List<string> StopServices(IEnumerable<string> serviceNames)
        {
            // Holds only the services this call stopped, so handing the result to StartServices
            // restarts those and leaves alone services that were stopped beforehand.
            var stopped = new List<string>();
            foreach (var name in serviceNames)
            {
                if (!_servicesHelper.IsRunning(name))
                    continue;
                Logger.AppendToLog("Stopping service " + name);
                // Nothing catches here: a Stop that throws ends the loop, and the names stopped
                // before it are not returned.
                _servicesHelper.Stop(name);
                stopped.Add(name);
            }
            return stopped;
        }

        public List<string> StartServices(IEnumerable<string> serviceNames)
        {
            var failed = new List<string>();
            foreach (var name in serviceNames)
            {
                // IsRunning is inside the try too, so a failure to query or to start is logged and
                // counted, and the loop goes on with the next name.
                try
                {
                    if (_servicesHelper.IsRunning(name))
                        continue;
                    Logger.AppendToLog("Starting service " + name);
                    _servicesHelper.Start(name);
                }
                catch (Exception e)
                {
                    Logger.AppendToLog(e.Message);
                    failed.Add(name);
                }
            }
            return failed;
        }
    }
}
