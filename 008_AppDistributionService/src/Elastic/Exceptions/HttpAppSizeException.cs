/*
 * Signals that the engine rejected an app as too large. As an HttpRequestException, it is caught
 * by handlers for that type.
 */
using System.Net.Http;

namespace AppDistributionService.Elastic.Exceptions
{
    public class HttpAppSizeException : HttpRequestException
    {
        public HttpAppSizeException(string message) : base(message)
        {
        }

        public HttpAppSizeException(string message, HttpRequestException inner) : base(message, inner)
        {
        }
    }
}
