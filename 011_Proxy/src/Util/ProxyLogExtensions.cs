/*
 * Logging helpers: a debug dump of a sequence, a character filter for error text, and
 * console-echoing log calls that route through one level switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Garvovex.Sense.Logging;

namespace Proxy.Util
{
    public static class ProxyLogExtensions
    {
        public static IQSLog DebugEnumerable<T>(this IQSLog log, IEnumerable<T> enumerable, string initialMessage)
        {
            if (log != null && log.IsDebugEnabled)
            {
                // A null sequence is logged as <no values>; items are joined with " || ", so the
                // values 1 and 2 print as 1 || 2 after the initial message.
                log.DebugFormat("{0}{1}", initialMessage, enumerable == null ? "<no values>" : string.Join(" || ", enumerable));
            }
            return log;
        }

        public static string FilterExternalErrorMessage(this string errorMessage)
        {
            // Keeps only ASCII letters, digits, space and the characters - : < > = ( ) '; for
            // example Bad\r\nrequest/x becomes Badrequestx.
            return Regex.Replace(errorMessage, "[^A-Za-z0-9\\-\\:\\<\\>\\=\\(\\)\\' ]", "");
        }

        private static void Log(IQSLog log, QSLogLevel level, string message, ILogData logData, Exception ex = null)
        {
            // Levels outside these five are dropped without any output.
            switch (level)
            {
                case QSLogLevel.Debug:
                    log.Debug(logData, message, ex);
                    break;

                case QSLogLevel.Info:
                    log.Info(logData, message, ex);
                    break;

                case QSLogLevel.Warn:
                    log.Warn(logData, message, ex);
                    break;

                case QSLogLevel.Error:
                    log.Error(logData, message, ex);
                    break;

                case QSLogLevel.Fatal:
                    log.Fatal(logData, message, ex);
                    break;
            }
        }

        public static void LogConsole(this IQSLog log, QSLogLevel level, Func<object> message)
        {
            // The level name is upper-cased, so Warn prints as [WARN]; the message function is
            // evaluated again for the log call.
            Console.WriteLine("[{0}] {1}", level.ToString().ToUpper(CultureInfo.InvariantCulture), message());
            Log(log, level, message()?.ToString(), null);
        }

        public static void LogConsole(this IQSLog log, QSLogLevel level, Func<object> message, Exception ex)
        {
            Console.WriteLine("[{0}] {1}", level.ToString().ToUpper(CultureInfo.InvariantCulture),
                string.Format(CultureInfo.InvariantCulture, "{0}: {1} {2}", message(), ex.Message, ex.StackTrace));
            Log(log, level, message()?.ToString(), null, ex);
        }
    }
}
