/*
 * Decides whether a given DateTime matches a schedule filter description. The constructor splits
 * the description into eight text fields through SchemaEventSupport. IsAllowed then tests the
 * DateTime's minute, hour, weekday, day of month and month against these fields. It can also check
 * whole-week and whole-month intervals counted from the start date. Most fields are
 * comma-separated lists, where "*" matches anything and other entries are compared as
 * invariant-culture text against the DateTime part.
 */
using System;
using System.Globalization;
using System.Linq;

using Garvovex.Sense.Common.SchedulerEvent;
using Garvovex.Sense.ExtendedFramework.Extensions;


namespace Scheduler.Master.Schedule
{
    class SchemaEventFilter
    {
        /// <summary>
        /// Separates the entries in each field, as in "0,15,30".
        /// </summary>
        private const char TIME_SEPARATOR = ',';

        private const string ALL = "*";
        /// <summary>
        /// In DayOfMonth this marks the last day of the month. As a weekday prefix it marks the
        /// last occurrence of a weekday in the month.
        /// </summary>
        private const string LAST = "¤";
        /// <summary>
        /// When the first weekday prefix is this value, plain weekday matching is used instead of
        /// occurrence matching.
        /// </summary>
        private const string NONE = "-";

        private readonly string _schemaFilterDescription;
        private readonly DateTime _startDate;
        private readonly DateTimeFormatInfo _dateTimeFormatInfo;

        public string Minute { get; private set; }
        public string Hour { get; private set; }
        public string WeekdayPrefix { get; private set; }
        public string WeekDay { get; private set; }
        public string WeeklyInterval { get; private set; }
        public string DayOfMonth { get; private set; }
        public string Month { get; private set; }
        public string MonthlyInterval { get; private set; }

        public SchemaEventFilter(string schemaFilterDescription, DateTime startDate, DateTimeFormatInfo dateTimeFormatInfo)
        {
            _schemaFilterDescription = schemaFilterDescription;
            _startDate = startDate;
            _dateTimeFormatInfo = dateTimeFormatInfo;

            // Parsing runs once here, and the properties can only be set privately afterwards.
            ParseSchemaDescription();
        }

        public bool IsAllowed(DateTime current, bool disableIntervalChecks)
        {
            // With interval checks disabled, only the calendar fields are tested. In both branches
            // && short-circuits, so the interval checks, which can throw, run only when every
            // earlier check has passed.
            if (disableIntervalChecks)
            {
                return MinuteHourOk(current) &&
                       WeekdayOk(current) &&
                       DayOfMonthOk(current) &&
                       MonthOk(current);
            }
            return MinuteHourOk(current) &&
                   WeekdayOk(current) &&
                   WeekIntervalOk(_startDate, current) &&
                   DayOfMonthOk(current) &&
                   MonthOk(current) &&
                   MonthIntervalOk(_startDate, current);
        }

        private bool MinuteHourOk(DateTime time)
        {
            return HourOk(time) && MinuteOk(time);
        }

        private bool MinuteOk(DateTime time)
        {
            // Matching is exact text: minute 5 matches "5" but not "05".
            return Minute.Split(TIME_SEPARATOR)
                .Any(minute => minute.Equals(ALL) || minute.Equals(time.Minute.ToString(CultureInfo.InvariantCulture)));
        }

        private bool HourOk(DateTime time)
        {
            return Hour.Split(TIME_SEPARATOR)
                .Any(hour => hour.Equals(ALL) || hour.Equals(time.Hour.ToString(CultureInfo.InvariantCulture)));
        }

        private bool WeekdayOk(DateTime time)
        {
            var weekdayPrefixes = WeekdayPrefix.Split(TIME_SEPARATOR);
            var weekdays = WeekDay.Split(TIME_SEPARATOR);
            // Every prefix is paired with every weekday through the cross join, and any pair
            // matching time.Is allows the time. For example, prefixes "1,¤" with weekday "1" allow
            // the first and the last Monday. A "*" weekday in this branch throws from
            // DayOfWeekFromString.
            if (!weekdayPrefixes[0].Equals(NONE))
            {
                return weekdayPrefixes
                      .SelectMany(weekdayPrefix => weekdays, (weekdayPrefix, weekday) => new { weekdayPrefix, weekday })
                      .Where(c => time.Is(MonthlyOccurrenceFromString(c.weekdayPrefix), DayOfWeekFromString(c.weekday)))
                      .Select(c => c.weekdayPrefix)
                      .Any();
            }
            // DayOfWeek numbers Sunday as 0 through Saturday as 6, so "0" matches Sundays.
            var currentWeekday = (int)time.DayOfWeek;
            return
                weekdays.Any(weekday => weekday.Equals(ALL) || weekday.Equals(currentWeekday.ToString(CultureInfo.InvariantCulture)));
        }

        private bool WeekIntervalOk(DateTime start, DateTime current)
        {
            if (WeeklyInterval == ALL)
            {
                return true;
            }
            int interval;
            // Any value other than "*" must be an integer, or an ArgumentException is thrown.
            if (!int.TryParse(WeeklyInterval, out interval))
            {
                throw new ArgumentException("Unable to parse WeeklyInterval to integer");
            }
            var elapsedWeeksBetween = start.ElapsedWeeksTo(current, _dateTimeFormatInfo);
            // && binds tighter than ||, so the week passes when zero weeks have elapsed or the
            // count is a positive multiple of the interval. With interval 2, elapsed weeks 0, 2
            // and 4 pass, 1 and 3 fail, and a negative count fails.
            return elapsedWeeksBetween > 0 && elapsedWeeksBetween % interval == 0 || elapsedWeeksBetween == 0;
        }

        private bool DayOfMonthOk(DateTime time)
        {
            return DayOfMonth.Split(TIME_SEPARATOR).Any(day => day.Equals(ALL) ||
                day.Equals(time.Day.ToString(CultureInfo.InvariantCulture))
                || (time.IsLastDayOfMonth() && day.Equals(LAST)));
        }

        private bool MonthOk(DateTime time)
        {
            return Month.Split(TIME_SEPARATOR)
                .Any(month => month.Equals(ALL) || month.Equals(time.Month.ToString(CultureInfo.InvariantCulture)));
        }

        private bool MonthIntervalOk(DateTime start, DateTime current)
        {
            if (MonthlyInterval == ALL)
            {
                return true;
            }
            int interval;
            if (!int.TryParse(MonthlyInterval, out interval))
            {
                throw new ArgumentException("Unable to parse MonthlyInterval to integer");
            }
            var elapsedMonthsBetween = start.ElapsedMonthsTo(current);
            // Unlike the weekly check, zero elapsed months fails here. With interval 3, only
            // months 3, 6, 9 and so on after the start month pass.
            return elapsedMonthsBetween > 0 && elapsedMonthsBetween % interval == 0;
        }


        private void ParseSchemaDescription()
        {
            // The weekday output is stored as WeekdayPrefix and enumeratedWeekDay as WeekDay.
            SchemaEventSupport.ParseSchemaFilterDescription(_schemaFilterDescription,
                out var minute, out var hour, out var weekday, out var enumeratedWeekDay, out var weeklyInterval,
                out var dayOfMonth, out var month, out var monthlyInterval);

            Minute = minute;
            Hour = hour;
            WeekdayPrefix = weekday;
            WeekDay = enumeratedWeekDay;
            WeeklyInterval = weeklyInterval;
            DayOfMonth = dayOfMonth;
            Month = month;
            MonthlyInterval = monthlyInterval;
        }

        private MonthlyOccurrence MonthlyOccurrenceFromString(string monthlyOccurrence)
        {
            // Prefix text "1" to "4" maps to the first to fourth occurrence. Any text outside the
            // listed cases throws ArgumentOutOfRangeException.
            switch (monthlyOccurrence)
            {
                case NONE:
                    return MonthlyOccurrence.None;
                case LAST:
                    return MonthlyOccurrence.Last;
                case "1":
                    return MonthlyOccurrence.First;
                case "2":
                    return MonthlyOccurrence.Second;
                case "3":
                    return MonthlyOccurrence.Third;
                case "4":
                    return MonthlyOccurrence.Fourth;
            }
            throw new ArgumentOutOfRangeException(nameof(monthlyOccurrence));
        }

        private DayOfWeek DayOfWeekFromInt(int dayOfWeek)
        {
            return DayOfWeekFromString(dayOfWeek.ToString(CultureInfo.InvariantCulture));
        }

        private DayOfWeek DayOfWeekFromString(string dayOfWeek)
        {
            // Accepts either the numeric value or the enum name in any letter case, so "3" and
            // "wednesday" both give Wednesday. Anything else throws.
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                if (dayOfWeek.Equals(((int)day).ToString(CultureInfo.InvariantCulture)) ||
                    dayOfWeek.ToUpper(CultureInfo.InvariantCulture).Equals(day.ToString().ToUpper(CultureInfo.InvariantCulture)))
                {
                    return day;
                }
            }
            throw new ArgumentOutOfRangeException(nameof(dayOfWeek));
        }
    }
}
