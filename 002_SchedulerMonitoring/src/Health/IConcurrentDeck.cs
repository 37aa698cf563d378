/*
 * Read-only collection with a fixed Limit that values can be added to.
 */
using System.Collections.Generic;

namespace Scheduler.Monitoring.Health
{
    public interface IConcurrentDeck<T> : IReadOnlyCollection<T>
    {
        int Limit { get; }

        void Add(T value);
    }
}
