namespace Proxy.Settings
{
    using System;
    using System.Reflection;

    using Garvovex.Sense.Logging;

    using Garvovex.Sense.ExtendedFramework.Extensions;

    using global::Garvovex.Sense.Common.Timers;

    /// <summary>
    /// Polls a local QRS for changes to proxy settings.
    /// </summary>
    public class QrsSettingsPoller : IQrsSettingsPoller
    {
        private static readonly Type _declaringType = MethodInfo.GetCurrentMethod().DeclaringType;

        /// <summary>
        /// The set interval proxy disabled
        /// </summary>
        private readonly TimeSpan _intervalProxyDisabled = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The poll interval when no contact with the repository has been established
        /// </summary>
        /// <value>The poll interval no contact.</value>
        private readonly TimeSpan _intervalNoContact = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The poll interval initial in milliseconds
        /// </summary>
        /// <value>The poll interval initial.</value>
        private readonly TimeSpan _initialInterval = TimeSpan.FromMilliseconds(0);

        /// <summary>
        /// The settings polling time wrapper
        /// </summary>
        private readonly Func<IOneShotTimer> _timeWrapperProvider;

        /// <summary>
        /// An object responsible for checking for and publishing changes
        /// </summary>
        private readonly IQrsSettingsPollAction _qrsSettingsPollAction;

        /// <summary>
        /// The logger
        /// </summary>
        private readonly IQSLog _log;

        /// <summary>
        /// Indicates if the poller is started
        /// </summary>
        private volatile bool _isStarted;

        /// <summary>
        /// Indicates that the first timer has been started
        /// </summary>
        private volatile bool _isFirstTimerCreated;

        /// <summary>
        /// The settings polling time wrapper
        /// </summary>
        private IOneShotTimer _timerWrapper;

        /// <summary>
        /// Event for when there are updated settings available on the local repository
        /// </summary>
        public event EventHandler<ProxySettingsEventArg> SettingsUpdated;

        /// <summary>
        /// Event for when no repository settings are found (probably after restart when not being able to
        /// reach the local repository). When this event is triggered, the current settings should be used.
        /// </summary>
        public event EventHandler SettingsNotFound;

        /// <summary>
        /// Gets the poll interval in milliseconds
        /// </summary>
        /// <value>The poll interval.</value>
        private TimeSpan PollInterval { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QrsSettingsPoller" /> class.
        /// </summary>
        /// <param name="logManager">The log manager.</param>
        /// <param name="timeWrapperProvider">A delegate providing instances of <see cref="IOneShotTimer" /> </param>
        /// <param name="qrsSettingsPollAction">An object that performs checks for updated settings</param>
        public QrsSettingsPoller(
            IQSLogManager logManager,
            Func<IOneShotTimer> timeWrapperProvider,
            IQrsSettingsPollAction qrsSettingsPollAction)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException(nameof(logManager));
            }
            if (timeWrapperProvider == null)
            {
                throw new ArgumentNullException(nameof(timeWrapperProvider));
            }
            if (qrsSettingsPollAction == null)
            {
                throw new ArgumentNullException(nameof(qrsSettingsPollAction));
            }

            _log = logManager.GetLogger(Facility.SENSE_PROXY_SERVICE, _declaringType);
            _timeWrapperProvider = timeWrapperProvider;
            _qrsSettingsPollAction = qrsSettingsPollAction;
        }

        /// <summary>
        /// Callback for the timer. Polls the qrs for new settings
        /// </summary>
        public void PollTimerCallback()
        {
            // Stop only sets this flag; a pending one-shot timer still fires, and this check turns
            // its callback into a no-op.
            if (!_isStarted)
            {
                return;
            }

            PollSetting result = _qrsSettingsPollAction.Execute();

            switch (result.Status)
            {
                // The proxy is disabled, so the current settings are kept and polling slows to the
                // 60-second interval.
                case PollSettingStatus.Disabled:
                    OnSettingsNotFound();
                    PollInterval = _intervalProxyDisabled;
                    CreateTimer();
                    return;
                // Polling switches to the 5-second interval until the repository answers again.
                case PollSettingStatus.Fail:
                    // Request failed; signal that while continuing poll
                    OnSettingsNotFound();
                    PollInterval = _intervalNoContact;
                    CreateTimer();
                    break;
                case PollSettingStatus.New:
                    // Need to stop poller when updates were found, since poller needs to be
                    // restarted after settings have been applied (will be restarted on SettingsUpdated event)
                    Stop();
                    OnSettingsUpdated(result.Settings);
                    break;
                // After NoChanges no timer is rescheduled, so polling pauses until Start is called
                // again.
                case PollSettingStatus.NoChanges:
                default:
                    break;
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            _isStarted = true;
            // Every start or restart schedules the first poll with zero delay.
            PollInterval = _initialInterval;

            // The first Start creates a timer; later Starts reuse the last timer, which by then
            // was created by CreateTimer.
            if (!_isFirstTimerCreated)
            {
                _isFirstTimerCreated = true;
                CreateTimer();
            }
            else
            {
                _timerWrapper.Timeout(PollTimerCallback, PollInterval);
            }
        }

        /// <summary>
        /// Stops this instance - the timer is not actually deleted but the working logic in the timer won't work
        /// </summary>
        public void Stop()
        {
            _isStarted = false;
        }

        /// <summary>
        /// Creates the timer.
        /// </summary>
        private void CreateTimer()
        {
            // A new one-shot timer is made on each call, and the previous instance is simply
            // replaced.
            _timerWrapper = _timeWrapperProvider();
            _timerWrapper.Timeout(PollTimerCallback, PollInterval);
        }

        /// <summary>
        /// Raises the <see cref="E:SettingsUpdated" /> event.
        /// </summary>
        /// <param name="settings">The settings.</param>
        private void OnSettingsUpdated(IProxySettings settings)
        {
            _log.Debug("Sending settings updated event");
            SettingsUpdated.SafeInvoke(this, new ProxySettingsEventArg(settings));
        }

        /// <summary>
        /// Raises the <see cref="E:SettingsNotFound" /> event.
        /// </summary>
        private void OnSettingsNotFound()
        {
            _log.Debug("Sending settings not found event");
            SettingsNotFound.SafeInvoke(this, EventArgs.Empty);
        }
    }
}
