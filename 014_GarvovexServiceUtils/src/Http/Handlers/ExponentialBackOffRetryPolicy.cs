/*
 * Builds Polly async wait-and-retry policies with exponential delays for HTTP calls. Every variant
 * waits 2^n × retryTimeMs before retry n, so retryTimeMs 100 with maxRetries 3 gives waits of 200,
 * 400 and 800 ms and at most four calls in all. They differ in what triggers a retry: network
 * exceptions or listed statuses on HttpResponseMessage, a caller's exception predicate, or
 * IRetryable results and exceptions carrying a listed status. Once retries run out, Polly returns
 * the last result or rethrows the last exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Polly;
using Polly.Retry;
using Garvovex.ServiceUtils.Configuration;
using Garvovex.ServiceUtils.Extensions;

namespace Garvovex.ServiceUtils.Http.Handlers
{
    public static class ExponentialBackOffRetryPolicy
    {
        /// <summary>
        /// Default retryable statuses; the status-code variants merge caller-supplied codes into
        /// this set rather than replacing it.
        /// </summary>
        private static readonly HttpStatusCode[] _retryableStatusCodes =
        {
            HttpStatusCode.TooManyRequests, // 429
            HttpStatusCode.RequestTimeout, // 408
            HttpStatusCode.InternalServerError, // 500
            HttpStatusCode.BadGateway, // 502
            HttpStatusCode.ServiceUnavailable, // 503
            HttpStatusCode.GatewayTimeout // 504
        };

        /// <summary>
        /// onRetry gets the response (null when an exception triggered the retry), the 1-based
        /// retry count, maxRetries and the exception (null when a status code triggered it).
        /// </summary>
        public static RetryPolicy<HttpResponseMessage> Create(int maxRetries, int retryTimeMs, Action<HttpResponseMessage, int, int, Exception> onRetry = null, params HttpStatusCode[] retryableStatusCodes)
        {
            // Union removes duplicates. If retryableStatusCodes is null, Union throws, unlike the
            // Create<T1, T2> overload.
            IEnumerable<HttpStatusCode> allRetryableStatusCodes = _retryableStatusCodes.Union(retryableStatusCodes);

            // https://github.com/App-vNext/Polly/wiki/Retry#providing-an-onretry-delegate-with-the-delegateresult-to-act-on
            // Retry(Async) : For simple retry (no-retry parameter passing)
            // WaitAndRetry(Async) : To sleep a different amount of time between each retry attempt.

            Action<DelegateResult<HttpResponseMessage>, TimeSpan, int, Context> actionOnRetry = (result, timeSpan, retryCount, context) => onRetry?.Invoke(result.Result, retryCount, maxRetries, result.Exception);

            // Only network errors found by IsNetworkError and responses whose status is in the
            // merged set are retried; other exceptions propagate at once and other responses
            // return unchanged.
            RetryPolicy<HttpResponseMessage> policy = Policy
                .Handle<Exception>(ex => ex.IsNetworkError())
                .OrResult<HttpResponseMessage>(response => allRetryableStatusCodes.Contains(response.StatusCode))
                .WaitAndRetryAsync(maxRetries, retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * retryTimeMs),
                    actionOnRetry);

            return policy;
        }

        /// <summary>
        /// Retries only exceptions of type T for which exceptionPredicate returns true;
        /// onRetryAsync, when given, is awaited with the exception, the delay's Seconds value, the
        /// retry count and maxRetries.
        /// </summary>
        public static RetryPolicy Create<T>(int maxRetries, int retryTimeMs, Func<T, bool> exceptionPredicate, Func<Exception, int, int, int, System.Threading.Tasks.Task> onRetryAsync) where T : Exception
        {
            // https://github.com/App-vNext/Polly/wiki/Retry#providing-an-onretry-delegate-with-the-delegateresult-to-act-on
            // Retry(Async) : For simple retry (no-retry parameter passing)
            // WaitAndRetry(Async) : To sleep a different amount of time between each retry attempt.

            RetryPolicy policy = Policy
                .Handle(exceptionPredicate)
                .WaitAndRetryAsync(maxRetries, retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * retryTimeMs),
                    async (exception, sleepDuration, retryCount, context) =>
                    {
                        if (onRetryAsync != null)
                        {
                            await onRetryAsync(exception, sleepDuration.Seconds, retryCount, maxRetries);
                        }
                    });

            return policy;
        }

        /// <summary>
        /// T1 is the result type and T2 the exception type; both carry a StatusCode checked against
        /// the merged set, so a thrown T2 and a returned T1 retry under the same rule.
        /// </summary>
        public static RetryPolicy<T1> Create<T1, T2>(int maxRetries, int retryTimeMs, Func<T1, int, int, Exception, System.Threading.Tasks.Task> onRetryAsync = null, params HttpStatusCode[] retryableStatusCodes)
            where T1 : IRetryable
            where T2 : Exception, IRetryable
        {
            // A null extra-code array leaves just the defaults.
            IEnumerable<HttpStatusCode> allRetryableStatusCodes =
                retryableStatusCodes != null
                    ? _retryableStatusCodes.Union(retryableStatusCodes)
                    : _retryableStatusCodes;

            // https://github.com/App-vNext/Polly/wiki/Retry#providing-an-onretry-delegate-with-the-delegateresult-to-act-on
            // Retry(Async) : For simple retry (no-retry parameter passing)
            // WaitAndRetry(Async) : To sleep a different amount of time between each retry attempt.

            RetryPolicy<T1> policy = Policy
                .Handle<T2>(exception => allRetryableStatusCodes.Contains(exception.StatusCode))
                .OrResult<T1>(response => allRetryableStatusCodes.Contains(response.StatusCode))
                .WaitAndRetryAsync(maxRetries, retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * retryTimeMs),
                    async (result, timeSpan, retryCount, context) =>
                    {
                        // result.Result is default for T1 when an exception triggered the retry,
                        // and result.Exception is null when a result did.
                        if (onRetryAsync != null)
                        {
                            await onRetryAsync(result.Result, retryCount, maxRetries, result.Exception);
                        }
                    });

            return policy;
        }
    }
}
