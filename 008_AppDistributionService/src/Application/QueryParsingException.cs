/*
 * Defines an internal exception that can be created empty or with a message and an inner exception
 * it wraps.
 */
using System;

namespace AppDistributionService.Application
{
    internal class QueryParsingException : Exception
    {
        public QueryParsingException()
        {
        }

        public QueryParsingException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
