/*
 * Declares turning a ProxyServiceSettingsLogVerbosity setting into a map from Facility to
 * QSLogLevel, the same pairing IProxySettings.LogVerbosity exposes.
 */
using Proxy.Domain.Model;
using Garvovex.Sense.Logging;
using System.Collections.Generic;

namespace Proxy.Settings
{
    public interface ILogVerbositySettingConverter
    {
        Dictionary<Facility, QSLogLevel> Convert(ProxyServiceSettingsLogVerbosity verbositySetting);
    }
}
