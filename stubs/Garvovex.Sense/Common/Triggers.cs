// Stand-in for the maker's shared framework: a trigger that runs registered actions at an interval, and the
// calendar rules of scheduler events (nth or last weekday of a month).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Garvovex.Sense.Logging;

namespace Garvovex.Sense.Common.Triggers
{
    /// <summary>While enabled, runs the registered actions one after another, then waits Interval, until
    /// cancelled or disposed. A failing action is logged and the trigger goes on.</summary>
    public class IntervalTrigger : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly IQSLog _log;
        private readonly List<Func<Task>> _actions = new List<Func<Task>>();
        private readonly ManualResetEventSlim _enabled = new ManualResetEventSlim(false);

        public IntervalTrigger(CancellationToken cancellation, IQSLogManager logManager)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            _log = logManager.GetLogger(Facility.SchedulerManager, GetType());
            Task.Run(Loop);
        }

        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

        public bool Enabled
        {
            get => _enabled.IsSet;
            set
            {
                if (value) _enabled.Set();
                else _enabled.Reset();
            }
        }

        public void RegisterAction(Func<Task> action)
        {
            lock (_actions) _actions.Add(action);
        }

        public void RegisterAction(Action action)
        {
            RegisterAction(() =>
            {
                action();
                return Task.FromResult(0);
            });
        }

        private async Task Loop()
        {
            var token = _cts.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    _enabled.Wait(token);
                    Func<Task>[] actions;
                    lock (_actions) actions = _actions.ToArray();
                    foreach (var action in actions)
                    {
                        try
                        {
                            await action().ConfigureAwait(false);
                        }
                        catch (Exception e)
                        {
                            _log.Warn("Interval trigger action failed", e);
                        }
                    }
                    await Task.Delay(Interval, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public void Dispose()
        {
            if (!_cts.IsCancellationRequested) _cts.Cancel();
        }
    }
}

namespace Garvovex.Sense.Common.SchedulerEvent
{
    public enum MonthlyOccurrence
    {
        None,
        First,
        Second,
        Third,
        Fourth,
        Last
    }

    public static class DateTimeCalendarExtensions
    {
        /// <summary>True when the date is that weekday and its nth (or last) occurrence in the month; with None, any such weekday.</summary>
        public static bool Is(this DateTime date, MonthlyOccurrence occurrence, DayOfWeek dayOfWeek)
        {
            if (date.DayOfWeek != dayOfWeek) return false;
            switch (occurrence)
            {
                case MonthlyOccurrence.None: return true;
                case MonthlyOccurrence.Last: return date.Day + 7 > DateTime.DaysInMonth(date.Year, date.Month);
                default: return (date.Day - 1) / 7 + 1 == (int)occurrence;
            }
        }

        public static bool IsLastDayOfMonth(this DateTime date) => date.Day == DateTime.DaysInMonth(date.Year, date.Month);
    }
}

namespace Garvovex.Sense.Common.SchedulerEvent
{
    /// <summary>
    /// The text forms of a scheduler event. An increment description is "minutes hours days weeks"
    /// (e.g. "0 0 1 0" is daily; all zero means once). A filter description is eight space-separated
    /// fields "minute hour weekdayPrefix weekday weeklyInterval dayOfMonth month monthlyInterval", each
    /// "*" (any), "-" (none), or a comma-separated list (e.g. "* * - 1,3 * * * *").
    /// </summary>
    public static class SchemaEventSupport
    {
        public static TimeSpan ParseIncrementDescription(string description)
        {
            var parts = Split(description, 4, "increment description");
            var values = Array.ConvertAll(parts, p => int.Parse(p, System.Globalization.CultureInfo.InvariantCulture));
            return TimeSpan.FromMinutes(values[0]) + TimeSpan.FromHours(values[1]) + TimeSpan.FromDays(values[2] + 7 * values[3]);
        }

        public static void ParseSchemaFilterDescription(string description, out string minute, out string hour, out string weekday,
            out string enumeratedWeekDay, out string weeklyInterval, out string dayOfMonth, out string month, out string monthlyInterval)
        {
            var parts = Split(description, 8, "schema filter description");
            minute = parts[0];
            hour = parts[1];
            weekday = parts[2];
            enumeratedWeekDay = parts[3];
            weeklyInterval = parts[4];
            dayOfMonth = parts[5];
            month = parts[6];
            monthlyInterval = parts[7];
        }

        private static string[] Split(string description, int count, string what)
        {
            var parts = (description ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != count) throw new FormatException("Invalid " + what + ": '" + description + "'");
            return parts;
        }
    }

    public static class ElapsedCalendarExtensions
    {
        /// <summary>Whole calendar weeks between the weeks holding the two dates, weeks starting on the culture's first day.</summary>
        public static int ElapsedWeeksTo(this DateTime start, DateTime end, System.Globalization.DateTimeFormatInfo format)
        {
            DateTime WeekStart(DateTime d) => d.Date.AddDays(-(((int)d.DayOfWeek - (int)format.FirstDayOfWeek + 7) % 7));
            return (int)((WeekStart(end) - WeekStart(start)).TotalDays / 7);
        }

        /// <summary>Calendar months between the months holding the two dates.</summary>
        public static int ElapsedMonthsTo(this DateTime start, DateTime end) => (end.Year - start.Year) * 12 + end.Month - start.Month;
    }
}
