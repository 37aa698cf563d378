/*
 * HTTP exception for TUS calls that carries the response status code and request method and
 * implements IRetryable. The wrapping constructor keeps the inner exception's message and leaves
 * StatusCode at 0.
 */
using System.Net;
using System.Net.Http;
using Garvovex.ServiceUtils.Configuration;

namespace AppDistributionService.Elastic.Tus
{
    public class TusException : HttpRequestException, IRetryable
    {
        public TusException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public TusException(System.Exception ex) : base(ex.Message, ex)
        { }

        public HttpStatusCode StatusCode { get; set; }

        public string Method { get; set; }
    }
}
