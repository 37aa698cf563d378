/*
 * Builds an async Polly policy for opening Npgsql connections. It retries when the exception or
 * any inner exception is a DbException, IOException or SocketException, or when the result is
 * null, waiting 2^attempt times retryTimeMs before each retry.
 */
using Polly;
using Polly.Retry;
using Npgsql;
using System;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;

namespace Garvovex.ServiceUtils.Persistence.Configuration
{
    public static class ConnectionRetryPolicy
    {
        public static RetryPolicy<NpgsqlConnection> Create(int maxRetries, int retryTimeMs, Action<int, int, Exception> onRetry = null)
            => Policy.Handle<Exception>(IsConnectionError)
                .OrResult<NpgsqlConnection>(r => r == null)
                .WaitAndRetryAsync(
                    maxRetries,
                    retryAttempt => TimeSpan.FromMilliseconds(Math.Pow(2, retryAttempt) * retryTimeMs),
                    (result, timeSpan, retryCount, context) => 
                    {
                        // result.Exception is null when the retry was caused by a null connection
                        // result.
                        onRetry?.Invoke(retryCount, maxRetries, result.Exception);
                    }
                );

        /// <summary>
        /// Walks the whole InnerException chain, so an InvalidOperationException wrapping a
        /// SocketException counts as a connection error.
        /// </summary>
        private static bool IsConnectionError(Exception ex) 
        {
            if (ex is DbException || ex is IOException || ex is SocketException)
            {
                return true;
            }

            // Check the inner exception recursively
            return ex.InnerException is not null && IsConnectionError(ex.InnerException);
        }
    }
}
