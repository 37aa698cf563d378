using System.Globalization;
using System.Net;
using System.ServiceModel;
using ModuleBase;
using SessionLogic;

namespace SessionModule
{
    /// <summary>
    /// An external session module: the in-memory sessions of SessionLogic served over REST. Every
    /// call goes through RESTHost.HandleReq, which checks the xrfkey and maps failures to statuses.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SessionModuleService : ISessionModule
    {
        private readonly Session _session = new Session();

        public AddedSession PostSession(SessionData session)
        {
            return RESTHost.HandleReq(() => _session.PostSession(session));
        }

        public SessionData[] GetSessions()
        {
            return RESTHost.HandleReq(() => _session.GetSessions());
        }

        public SessionData GetSession(string id)
        {
            return RESTHost.HandleReq(() => _session.GetSession(id) ?? throw NotFound("Session '" + id + "' not found"));
        }

        public DeletedSession DeleteSession(string id)
        {
            return RESTHost.HandleReq(() => _session.DeleteSession(id) ?? throw NotFound("Session '" + id + "' not found"));
        }

        public SessionData[] GetUser(string ud, string id)
        {
            return RESTHost.HandleReq(() => _session.GetUser(new BaseUser(ud, id)));
        }

        public SessionData[] DeleteUser(string ud, string id)
        {
            return RESTHost.HandleReq(() => _session.DeleteUser(new BaseUser(ud, id)));
        }

        /// <summary>
        /// The form HandleReq maps to a status: a WebException carrying the code in Data["StatusCode"].
        /// </summary>
        private static WebException NotFound(string msg)
        {
            const int statusCode = (int)HttpStatusCode.NotFound;
            return new WebException(msg + " (" + statusCode.ToString(CultureInfo.InvariantCulture) + ")")
            {
                Data = { ["StatusCode"] = statusCode }
            };
        }
    }
}
