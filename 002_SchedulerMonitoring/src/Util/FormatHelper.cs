/*
 * String extension that formats with the invariant culture, so numbers and dates come out the same
 * under any thread culture.
 */
using System.Globalization;

namespace Scheduler.Monitoring.Util
{
    public static class FormatHelper
    {
        public static string With(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
