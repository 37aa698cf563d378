/*
 * The four outcomes of a settings poll; New is the default zero value.
 */
namespace Proxy.Settings
{
    public enum PollSettingStatus
    {
        New,
        Fail,
        NoChanges,
        Disabled
    }
}
