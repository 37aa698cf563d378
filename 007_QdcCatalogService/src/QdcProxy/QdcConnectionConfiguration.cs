/*
 * Holds one resolved connection: server address, user, plain password, session cookie and
 * certificate path.
 */
using System;

namespace QdcCatalogService.QdcProxy
{
    public class QdcConnectionConfiguration
    {
        public Uri Server { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Cookie { get; set; }
        public string CertPath { get; set; }
    }
}
