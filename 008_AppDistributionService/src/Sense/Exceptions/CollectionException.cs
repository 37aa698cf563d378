/*
 * Exception type with the three usual constructors; the wrapping overload accepts only an
 * HttpRequestException as its inner cause, and the type is marked Serializable.
 */
using System;
using System.Net.Http;

namespace AppDistributionService.Sense.Exceptions
{
    [Serializable]
    public class CollectionException : Exception
    {
        public CollectionException() { }
        public CollectionException(string message) : base(message) { }
        public CollectionException(string message, HttpRequestException inner) : base(message, inner) { }
    }
}
