/*
 * Holds bot-channel state shared as a container singleton: the current AppId, a flag for whether
 * it is set, and a cached check of whether the bot channel endpoint responds. The fields are
 * volatile, so a write from one thread is visible to reads on others.
 */
using System.Net.Http;
using Garvovex.Sense.Common.Ioc.Attributes;

namespace Proxy.BotChannel
{
    [IoCSingleton]
    public class BotUtils : IBotUtils
    {
        public const string BOT_ABSOLUTE_PATH = "/api/messages";
        public const string TOKEN_ISSUER = "https://api.botframework.com";
        public const string CLAIM_EXP = "exp";
        public const string CLAIM_AUD = "aud";
        public const string CLAIM_ISS = "iss";

        private volatile bool _isBotChannelServiceRunning = false;
        private volatile bool _executeOnce = false;

        private volatile string _appId;
        public string AppId
        {
            get
            {
                return _appId;
            }
            set
            {
                _appId = value;
            }
        }

        private volatile bool _isAppIdSet = false;
        public bool IsAppIdSet
        {
            get
            {
                return _isAppIdSet;
            }
            set
            {
                _isAppIdSet = value;
            }
        }
        public bool IsBotChannelServiceRunning(string botChannelUri)
        {
            try
            {
                // Only the first call probes. The flag is set before the request, so if that probe
                // throws, every later call returns false. The URI passed to any later call is
                // ignored.
                if (!this._executeOnce)
                {
                    this._executeOnce = true;
                    using (var httpClient = new HttpClient())
                    {
                        var response = httpClient.GetAsync(botChannelUri).Result;
                        // A 405 reply to GET counts as running; any other status, e.g. 200 or 404,
                        // counts as not running.
                        this._isBotChannelServiceRunning = ((int)response.StatusCode == 405);
                    }
                }

                return this._isBotChannelServiceRunning;
            }
            catch
            {
                return false;
            }
        }
    }
}
