/*
 * Exception for collection failures, optionally wrapping the HttpRequestException that caused it;
 * marked serializable.
 */
using System;
using System.Net.Http;

namespace QdcCatalogService.Sense.Exceptions
{
    [Serializable]
    public class CollectionException : Exception
    {
        public CollectionException() { }

        public CollectionException(string message) : base(message) { }

        public CollectionException(string message, HttpRequestException inner) : base(message, inner) { }
    }
}
