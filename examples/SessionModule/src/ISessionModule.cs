/*
 * Declares the WCF REST contract of a session module as six operations on two resources, session
 * and user/{ud}/{id}, all answering in JSON. POST session takes a SessionData body and returns
 * AddedSession, and GET and DELETE on session/{id} address one session by id. The user routes
 * return SessionData arrays for the user named by the two path segments.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using SessionLogic;

namespace SessionModule
{
    /// <summary>
    /// The routes the proxy's session REST client calls on an external session module
    /// (relative to the virtual proxy's SessionModuleBaseUri), JSON in and out.
    /// </summary>
    [ServiceContract]
    public interface ISessionModule
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "session", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        AddedSession PostSession(SessionData session);

        [OperationContract]
        [WebGet(UriTemplate = "session", ResponseFormat = WebMessageFormat.Json)]
        SessionData[] GetSessions();

        [OperationContract]
        [WebGet(UriTemplate = "session/{id}", ResponseFormat = WebMessageFormat.Json)]
        SessionData GetSession(string id);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "session/{id}", ResponseFormat = WebMessageFormat.Json)]
        DeletedSession DeleteSession(string id);

        /// <summary>
        /// UriTemplate binds {ud} and {id} by name to the parameters ud and id.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "user/{ud}/{id}", ResponseFormat = WebMessageFormat.Json)]
        SessionData[] GetUser(string ud, string id);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "user/{ud}/{id}", ResponseFormat = WebMessageFormat.Json)]
        SessionData[] DeleteUser(string ud, string id);
    }
}
