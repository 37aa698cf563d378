/*
 * The port Kestrel listens on, plus an optional TLS section; Validate requires a positive port.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class ServerConfiguration : IServerConfiguration
    {
        public int Port { get; set; }
        public SecurityConfiguration Tls { get; set; }
    }
}
