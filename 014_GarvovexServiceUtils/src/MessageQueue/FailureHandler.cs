using System;
using System.Collections.Concurrent;

namespace Garvovex.ServiceUtils.MessageQueue
{
    /// <summary>
    /// Counts handler failures per message: a message is retried until it failed maxRetries
    /// times, then it is given up (Continue returns true and the message is consumed).
    /// Continue with no exception clears the count.
    /// </summary>
    public class FailureHandler
    {
        private readonly ConcurrentDictionary<string, int> _failures = new ConcurrentDictionary<string, int>();
        private readonly int _maxRetries;

        public FailureHandler(int maxRetries)
        {
            _maxRetries = maxRetries;
        }

        public bool Continue(string messageId, Exception exception)
        {
            if (exception == null)
            {
                _failures.TryRemove(messageId, out _);
                return true;
            }

            var failures = _failures.AddOrUpdate(messageId, 1, (_, count) => count + 1);
            if (failures > _maxRetries)
            {
                _failures.TryRemove(messageId, out _);
                return true;
            }

            return false;
        }
    }
}
