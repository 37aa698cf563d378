// Stand-in for the maker's shared framework: date helpers.
using System;

namespace Garvovex.Sense.ExtendedFramework
{
    public static class DateTimeUtilities
    {
        /// <summary>The smallest date SQL Server's datetime holds (1753-01-01), used as the "not set" date.</summary>
        public static readonly DateTime SQLMinValue = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
