/*
 * Holds the result of a settings poll: a status plus the fetched settings, which only the New
 * status carries. The constructor is private, so instances come only from the four factory
 * methods. NoChanges, Fail and Disabled set Settings to null, so callers should check Status
 * before reading Settings.
 */
namespace Proxy.Settings
{
    public class PollSetting
    {
        public IProxySettings Settings { get; private set; }
        public PollSettingStatus Status { get; private set; }

        private PollSetting(IProxySettings settings, PollSettingStatus status)
        {
            Settings = settings;
            Status = status;
        }

        public static PollSetting New(IProxySettings settings)
        {
            return new PollSetting(settings, PollSettingStatus.New);
        }

        public static PollSetting NoChanges()
        {
            return new PollSetting(null, PollSettingStatus.NoChanges);
        }

        public static PollSetting Fail()
        {
            return new PollSetting(null, PollSettingStatus.Fail);
        }

        public static PollSetting Disabled()
        {
            return new PollSetting(null, PollSettingStatus.Disabled);
        }
    }
}
