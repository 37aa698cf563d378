/*
 * Declares one polling step that returns a PollSetting.
 */
namespace Proxy.Settings
{
    public interface IQrsSettingsPollAction
    {
        PollSetting Execute();
    }
}
