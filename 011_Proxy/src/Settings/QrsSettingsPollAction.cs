namespace Proxy.Settings
{
    using System;
    using System.Reflection;

    using Domain.Model;

    using Garvovex.Sense.Logging;

    /// <summary>
    /// A class that handles all activity required to check for and possibly publish updated settings
    /// retrieved from the local repository
    /// </summary>
    /// <seealso cref="Proxy.Settings.IQrsSettingsPollAction" />
    public class QrsSettingsPollAction : IQrsSettingsPollAction
    {
        /// <summary>
        /// The declaring type
        /// </summary>
        private static readonly Type DeclaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        private readonly ISettingsHandler _settingsHandler;

        private readonly IQSLog _systemLog;

        /// <summary>
        /// The last settings
        /// </summary>
        private IProxySettings _lastSettings;

        public QrsSettingsPollAction(IQSLogManager logManager, ISettingsHandler settingsHandler)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }

            if (settingsHandler == null)
            {
                throw new ArgumentNullException(nameof(settingsHandler));
            }

            _systemLog = logManager.GetLogger(Facility.SENSE_PROXY_SERVICE, DeclaringType);
            _settingsHandler = settingsHandler;
            _lastSettings = null;
        }

        /// <summary>
        /// Executes the action for checking for and publishing updated settings retrieved
        /// from the local repository
        /// </summary>
        public PollSetting Execute()
        {
            ServerNodeConfiguration nodeConfiguration = _settingsHandler.RetrieveLocalServerNodeConfiguration();
            // A null node configuration does not mean the proxy is disabled; polling continues and
            // tries to retrieve settings.
            if (nodeConfiguration != null && !nodeConfiguration.ProxyEnabled)
            {
                _systemLog.Debug("Proxy is disabled in node configuration. Slowing down the settings polling...");
                return PollSetting.Disabled();
            }

            IProxySettings settings = _settingsHandler.RetrieveSettings();

            if (settings == null)
            {
                _systemLog.Debug("Failed to retrieve settings from local repository");
                return PollSetting.Fail();
            }

            _systemLog.Info("Settings received from local repository");

            // The first successful poll is always New, because _lastSettings starts as null and
            // EquivalentSettings(null) returns false.
            if (!settings.EquivalentSettings(_lastSettings))
            {
                // The baseline is updated only when something changes, so unchanged polls keep
                // comparing against the last settings that were published.
                _lastSettings = settings;
                return PollSetting.New(settings);
            }

            _systemLog.Debug("Retrieved settings are old; they were not applied.");
            return PollSetting.NoChanges();
        }
    }
}
