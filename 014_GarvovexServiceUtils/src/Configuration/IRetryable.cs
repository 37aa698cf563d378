using System.Net;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// A result or exception whose status code decides whether a retry policy tries again.
    /// </summary>
    public interface IRetryable
    {
        HttpStatusCode StatusCode { get; set; }
    }
}
