/*
 * Classifies Azure bot requests, checks that the bot channel service is running, and forwards
 * requests to that service.
 */
using System;
using Proxy.Core.Connection;

namespace Proxy.BotChannel
{
    public interface IBotChannelRequest
    {
        void ForwardRequestToBotChannelService(IConnectionData connectionData, Action<Exception> onError);
        bool IsBotChannelServiceRunning(IConnectionData connectionData);
        bool IsAzureBotRequest(IConnectionData connectionData);
    }
}
