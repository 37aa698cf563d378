namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// The port the service listens on and its optional TLS settings.
    /// </summary>
    public interface IServerConfiguration
    {
        int Port { get; set; }
        SecurityConfiguration Tls { get; set; }
    }
}
