/*
 * Converts between UTC and a schedule's local wall-clock time with NodaTime. When the event does
 * not observe daylight saving, each conversion uses a fixed-offset zone picked from that year's
 * zone intervals instead of the event's TZDB zone. ZoneIntoUtc and the UTC overload of
 * CalculateTimeZone both look the zone up by the event's TimeZone id and delegate to the
 * LocalDateTime overload, which makes the daylight-saving choice. UtcIntoZone stands apart and
 * converts an instant straight into the given zone.
 */
using System;
using NodaTime;
using NodaTime.TimeZones;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;

namespace Scheduler.Master.Schedule
{
    public static class ScheduleHelper
    {
        /// <summary>
        /// An ambiguous local time (clocks going back) resolves to the earlier instant. A skipped
        /// local time (clocks going forward) maps to the instant at which the gap ends.
        /// </summary>
        private static readonly ZoneLocalMappingResolver RESOLVER = Resolvers.CreateMappingResolver(Resolvers.ReturnEarlier, Resolvers.ReturnStartOfIntervalAfter);

        public static DateTime UtcIntoZone(DateTime utcTime, DateTimeZone zone)
        {
            Instant instant = Instant.FromDateTimeUtc(utcTime);
            ZonedDateTime zonedInstant = instant.InZone(zone);
            // The result has DateTimeKind.Unspecified because it is a wall time in the zone, not
            // UTC.
            return zonedInstant.ToDateTimeUnspecified();
        }

        public static DateTime ZoneIntoUtc(this Domain.Model.SchemaEvent schemaEvent, LocalDateTime zoneLocalDateTime)
        {
            // The TZDB indexer throws for an id it does not know.
            var scheduleZone = DateTimeZoneProviders.Tzdb[schemaEvent.TimeZone];
            var zone = schemaEvent.CalculateTimeZone(zoneLocalDateTime, scheduleZone);
            ZonedDateTime enterpriseZonedDateTime = zoneLocalDateTime.InZone(zone, RESOLVER);
            return enterpriseZonedDateTime.ToDateTimeUtc();
        }

        public static DateTimeZone CalculateTimeZone(this Domain.Model.SchemaEvent schemaEvent, DateTime utcTime)
        {
            var scheduleZone = DateTimeZoneProviders.Tzdb[schemaEvent.TimeZone];
            // The UTC time is first shown in the schedule zone so the interval search uses the
            // local year; for example, 31 Dec 23:30 UTC in a +01:00 zone is already 1 Jan of the
            // next year.
            return schemaEvent.CalculateTimeZone(Instant.FromDateTimeUtc(utcTime).InZone(scheduleZone).LocalDateTime, scheduleZone);
        }

        public static DateTimeZone CalculateTimeZone(this Domain.Model.SchemaEvent schemaEvent, LocalDateTime zoneLocalDateTime, DateTimeZone scheduleZone)
        {
            if (schemaEvent.DaylightSavingTime != DaylightSavingTimeEnum.ObserveDaylightSavingTime)
            {
                // The local year's bounds are resolved with the same resolver, so a midnight that
                // falls in a gap still yields an instant.
                Instant startIntervalInstant = new LocalDateTime(zoneLocalDateTime.Year,1,1,0,0).InZone(scheduleZone, RESOLVER).ToInstant();
                Instant endIntervalInstant = new LocalDateTime(zoneLocalDateTime.Year+1,1,1,0,0).InZone(scheduleZone, RESOLVER).ToInstant();

                foreach (var zoneInterval in scheduleZone.GetZoneIntervals(startIntervalInstant, endIntervalInstant))
                {
                    if (schemaEvent.DaylightSavingTime == DaylightSavingTimeEnum.PermanentStandardTime)
                    {
                        // The standard offset of the first interval overlapping the year is used
                        // for the whole schedule.
                        return DateTimeZone.ForOffset(zoneInterval.StandardOffset);
                    }
                    if (schemaEvent.DaylightSavingTime == DaylightSavingTimeEnum.PermanentDaylightSavingTime)
                    {
                        // If no interval in the year has nonzero savings, the loop ends and the
                        // TZDB zone is returned unchanged.
                        if (zoneInterval.Savings.Milliseconds != 0) //isDst
                        {
                            return DateTimeZone.ForOffset(zoneInterval.WallOffset);
                        }
                    }
                }
            }
            return scheduleZone;
        }
    }
}
