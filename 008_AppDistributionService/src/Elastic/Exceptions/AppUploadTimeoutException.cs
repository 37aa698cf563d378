/*
 * Signals that an app upload was cancelled by a client-side timeout. It derives from
 * WorkflowException, so handlers for that type also catch it, and it keeps the protected
 * constructor that serialization of a [Serializable] exception needs.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using AppDistributionService.Exceptions;

namespace AppDistributionService.Elastic.Exceptions
{
    [Serializable]
    public class AppUploadTimeoutException : WorkflowException
    {
        public AppUploadTimeoutException()
        { }

        public AppUploadTimeoutException(string message) : base(message)
        { }

        public AppUploadTimeoutException(string message, HttpRequestException inner) : base(message, inner)
        { }

          protected AppUploadTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
   }
}
