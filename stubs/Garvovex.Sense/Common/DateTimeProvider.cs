// Stand-in for the maker's shared framework: the current time, behind an interface so it can be replaced.
using System;

namespace Garvovex.Sense.Common
{
    public interface IDateTimeProvider
    {
        DateTime UtcNow();
    }

    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime UtcNow() => DateTime.UtcNow;
    }
}
