/*
 * Declares the public REST surface for tickets, users and sessions, plus error reporting, change
 * notification and liveness checks, and every route is marked Public = true. Ticket, user and
 * session routes come in pairs: a plain route, and a twin whose template begins with a
 * {virtualproxy} segment and whose method takes a matching virtualproxy argument. Editing one
 * route's contract leaves its twin out of step unless both are changed. In each POST route, the
 * BodyParameter value matches the C# parameter name. Unlike IPersonalApi, these methods return
 * their results directly.
 */
using System.Collections.Generic;
using AuthenticationLogic;
using SessionLogic;
using Proxy.Domain.Model;
using Garvovex.Sense.Common.Communication.REST.Server;

namespace Proxy.Api
{
    public interface IProxyApi
    {
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/ticket", BodyParameter = "request", Public = true, ID = "a5f64a02-3c67-48b2-a00e-eaeafcc680d0")]
        TicketResponse PostTicket(TicketRequest request);

        /// <summary>
        /// Here the body parameter comes first and virtualproxy second. This is the reverse of the
        /// GET and DELETE twins, which take virtualproxy first.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{virtualproxy}/ticket", BodyParameter = "request", Public = true, ID = "bc5e4859-3db6-4aef-bf8a-b2e8c886ad2f")]
        TicketResponse PostTicketForVirtualProxy(TicketRequest request, string virtualproxy);

        /// <summary>
        /// A user is addressed by directory plus id, and the result is an array of SessionData
        /// rather than a single record.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/user/{directory}/{id}", Public = true, ID = "10d70d99-f449-423c-9044-3b78c6b7ae56")]
        SessionData[] GetUser(string directory, string id);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/{virtualproxy}/user/{directory}/{id}", Public = true, ID = "857cce65-932f-402c-af2c-175bbd68c7ad")]
        SessionData[] GetUserForVirtualProxy(string virtualproxy, string directory, string id);

        /// <summary>
        /// The DELETE on the same path also returns a SessionData array.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.DELETE, URITemplate = "/user/{directory}/{id}", Public = true, ID = "24b8edee-6069-415c-a3fe-80776c09b73d")]
        SessionData[] DeleteUser(string directory, string id);

        [RESTMethod(Method = HTTPMethod.DELETE, URITemplate = "/{virtualproxy}/user/{directory}/{id}", Public = true, ID = "63276ad3-168b-4d0d-a786-b62ec586491a")]
        SessionData[] DeleteUserForVirtualProxy(string virtualproxy, string directory, string id);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/session/{id}", Public = true, ID = "4b835d57-3212-4e94-babc-20875a00cc1c")]
        SessionData GetSession(string id);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/{virtualproxy}/session/{id}", Public = true, ID = "1c844222-3d24-45ed-b650-296f732a1d9e")]
        SessionData GetSessionForVirtualProxy(string virtualproxy, string id);

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/session", Public = true, ID = "19b1cf4a-5629-4022-a146-c978a46f3a59")]
        SessionData[] GetSessions();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/{virtualproxy}/session", Public = true, ID = "11f4b284-e15c-4092-afab-163c12887433")]
        SessionData[] GetSessionsForVirtualProxy(string virtualproxy);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/session", BodyParameter = "session", Public = true, ID = "48b91e9a-f6fe-4bfe-a2a0-a51334a7840e")]
        AddedSession PostSession(SessionData session);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/{virtualproxy}/session", BodyParameter = "session", Public = true, ID = "ceaa9ccb-87c8-4991-a420-b847749208f6")]
        AddedSession PostSessionForVirtualProxy(SessionData session, string virtualproxy);

        [RESTMethod(Method = HTTPMethod.DELETE, URITemplate = "/session/{id}", Public = true, ID = "5225eca7-8d5f-42b9-864c-138e8e54a751")]
        DeletedSession DeleteSession(string id);

        [RESTMethod(Method = HTTPMethod.DELETE, URITemplate = "/{virtualproxy}/session/{id}", Public = true, ID = "95057527-d0b3-4047-a926-4aa83abad7c2")]
        DeletedSession DeleteSessionForVirtualProxy(string virtualproxy, string id);

        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/error", BodyParameter = "error", Public = true, ID = "a6035b90-9c10-41af-92f0-57672dc566b7")]
        void PostError(ModuleError error);

        /// <summary>
        /// Despite the Get name, this is a POST whose body is a list of ExternalChangeInfo items
        /// bound to changeInfos.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.POST, URITemplate = "/notified", BodyParameter = "changeInfos", Public = true, ID = "c0986ed1-7371-4971-872e-0b791325dd5d")]
        void GetNotification(List<ExternalChangeInfo> changeInfos);

        /// <summary>
        /// /alive answers with a bool, while /health returns a string.
        /// </summary>
        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/alive", Public = true, ID = "dac54b3c-162d-4dac-a9a5-b172349fb992")]
        bool GetStatus();

        [RESTMethod(Method = HTTPMethod.GET, URITemplate = "/health", Public = true, ID = "02e13212-f9ad-45d6-b3a0-ee841648e7ce")]
        string HealthCheck();
    }
}
