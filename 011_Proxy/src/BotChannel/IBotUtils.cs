/*
 * Holds the bot AppId with a flag saying whether it is set, and probes a bot channel URI.
 */
namespace Proxy.BotChannel
{
    public interface IBotUtils
    {
        bool IsBotChannelServiceRunning(string botChannelUri);
        string AppId { get; set; }
        bool IsAppIdSet { get; set; }
    }
}
