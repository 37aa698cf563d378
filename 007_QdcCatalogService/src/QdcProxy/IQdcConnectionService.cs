using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QdcCatalogService.QdcProxy
{
    /// <summary>
    /// The one QDC server this service talks to: its stored address and credentials, and a logged
    /// in session with it.
    /// </summary>
    public interface IQdcConnectionService
    {
        /// <summary>
        /// The stored server and a session cookie, logging in when there is none yet.
        /// </summary>
        Task<QdcConnectionConfiguration> GetConnectionConfiguration();

        /// <summary>
        /// Forgets the session, so the next GetConnectionConfiguration logs in again.
        /// </summary>
        void ResetConnectionConfiguration();

        /// <summary>
        /// Stores the server (password encrypted) and logs in to it.
        /// </summary>
        Task SetServer(string url, string user, string password, string certPath);

        /// <summary>
        /// The login form's XSRF token and its cookie header; empty when the form cannot be read.
        /// </summary>
        Task<List<string>> GeLoginToken(Uri host, string path);

        /// <summary>
        /// Whether the user can log in to the server with the password.
        /// </summary>
        Task<bool> TestServer(string url, string user, string password, string path);
    }
}
