namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Where a certificate, its optional private key and its password are found.
    /// </summary>
    public interface ICertificateConfiguration
    {
        string Path { get; set; }
        string PrivateKeyPath { get; set; }
        string Password { get; set; }
    }
}
