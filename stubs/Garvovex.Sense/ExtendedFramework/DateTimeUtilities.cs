// Stand-in for the maker's shared framework: date helpers.
using System;

namespace Garvovex.Sense.ExtendedFramework
{
    public static class DateTimeUtilities
    {
        /// <summary>The smallest date SQL Server's datetime holds (1753-01-01), used as the "not set" date.</summary>
        public static readonly DateTime SQLMinValue = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The largest date SQL Server's datetime holds, used as "never".</summary>
        public static readonly DateTime SQLMaxValue = new DateTime(9999, 12, 31, 23, 59, 59, 997, DateTimeKind.Utc);
    }
}
