/*
 * Creates engine SDK instances for a user and engine address. The constructor sets the static
 * RpcConnection.WebSocketFactory, a setting shared by every RpcConnection in the process, so the
 * most recently constructed provider's factory is the one in use. Create prepares the location as
 * a service connection for the scheduler user, or as a direct connection under the user's
 * directory and id, then pairs it with a new random session.
 */
using System;
using System.Threading.Tasks;
using Garvovex.Sense.Communication;
using Garvovex.Sense.Communication.Communication;
using Garvovex.Sense.Communication.Communication.WebSocketProtocol;
using Garvovex.Sense.JsonRpc;
using Scheduler.Domain.Model;
using Scheduler.EngineWrapper.Model;
using Scheduler.Monitoring.Health;

namespace Scheduler.EngineWrapper
{
    public class EngineSDKProvider : IEngineSDKProvider
    {
        private readonly IHealthCollector _healthCollector;

        public EngineSDKProvider(IHealthCollector healthCollector, IWebSocketFactory webSocketFactory)
        {
            _healthCollector = healthCollector;
            RpcConnection.WebSocketFactory = webSocketFactory;
        }

        public Task<IEngineSDK> CreateAsService(Uri engineUri, string type)
        {
            return Create(UserInfo.SchedulerUser, engineUri, type);
        }

        public async Task<IEngineSDK> Create(IUserInfo user, Uri engineUri, string type)
        {
            ILocation engineLocation = Location.FromUri(engineUri);
            if (user.IsSchedulerUser)
            {
                await engineLocation.AsServiceAsync(GarvovexSenseService.Engine, certificates: null);
            }
            else
            {
                await engineLocation.AsDirectConnectionAsync(user.UserDirectory, user.UserId, certificates: null);
            }
            var session = Session.Random;
            return new EngineSDK(_healthCollector, engineLocation, session, type);
        }
    }
}
