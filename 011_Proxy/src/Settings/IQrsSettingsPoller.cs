/*
 * Declares starting and stopping a poller that reports new settings, or that none were found,
 * through two events.
 */
using System;

namespace Proxy.Settings
{
    public interface IQrsSettingsPoller
    {
        void Start();
        void Stop();
        event EventHandler<ProxySettingsEventArg> SettingsUpdated;
        event EventHandler SettingsNotFound;
    }
}
