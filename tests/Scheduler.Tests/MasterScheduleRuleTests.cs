/*
 * Checks the schedule rules of a time-trigger event on its own. Each test builds an event from an
 * increment and one filter string, fixes its clock at Now, and reads back the next run, the
 * increment or the expiry verdict. Event resolves the logger, task helper and repository client
 * from the shared master fixture and combines them with the event description. It calls Initiate
 * before any value is read. The expected Target values read as UTC, so a Paris start of 08:00 in
 * summer shows up as 06:00.
 */
using System;
using System.Globalization;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.Master.Schedule;
using Scheduler.Monitoring.Logging.Scope;
using Xunit;
using DomainSchemaEvent = Scheduler.Domain.Model.SchemaEvent;
using SchemaEvent = Scheduler.Master.Schedule.SchemaEvent;

namespace Scheduler.Tests
{
    /// <summary>The rules time triggers rest on: increments, interval and nth-weekday filters, expiry, clock changes.</summary>
    [Collection("master")]
    public class MasterScheduleRuleTests
    {
        /// <summary>
        /// Paris is two hours ahead of UTC in summer, so 10:00 UTC is the local noon the tests
        /// reason from.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 10, 10, 0, 0, DateTimeKind.Utc); // Wednesday, 12:00 in Paris
        private readonly MasterFixture _master;

        public MasterScheduleRuleTests(MasterFixture master)
        {
            _master = master;
        }

        /// <summary>
        /// The defaults are an enabled event starting at 08:00 local time early in the test year,
        /// an expiration far enough ahead not to matter, and one program task. The start has no
        /// DateTimeKind, so the zone argument decides which wall clock it means.
        /// </summary>
        private SchemaEvent Event(string increment, string filter, string zone = "Europe/Paris", DateTime? start = null, DateTime? expiration = null,
            DaylightSavingTimeEnum daylightSaving = DaylightSavingTimeEnum.ObserveDaylightSavingTime)
        {
            var info = new DomainSchemaEvent
            {
                ID = Guid.NewGuid(), Name = "event", Enabled = true, TimeZone = zone, DaylightSavingTime = daylightSaving,
                StartDate = start ?? new DateTime(2026, 1, 1, 8, 0, 0), ExpirationDate = expiration ?? new DateTime(9999, 1, 1),
                IncrementDescription = increment, SchemaFilterDescription = new[] { filter },
                Operational = new SchemaEventOperational(), ExternalProgramTask = new ExternalProgramTask { ID = Guid.NewGuid(), Name = "program" }
            };
            // The event gets the fixed Now as its clock instead of the system time, so results do
            // not depend on when the tests run.
            var schemaEvent = new SchemaEvent(_master.Resolve<ILogScope>(), _master.Resolve<IScheduledTaskHelper>(),
                _master.Resolve<IRepositoryClient>(), info, CultureInfo.InvariantCulture.DateTimeFormat, () => Now);
            // Tests read Target, Increment and HasExpired only after this call.
            schemaEvent.Initiate();
            return schemaEvent;
        }

        private DateTime Target(string increment, string filter) => Event(increment, filter).Target;

        [Fact]
        public void IncrementsStepFromTheStartUntilAnHourTheFilterAllows()
        {
            // An increment of "30 1 0 0" comes out as 90 minutes, that is 30 minutes plus one
            // hour.
            Assert.Equal(TimeSpan.FromMinutes(90), Event("30 1 0 0", "* * - * * * * *").Increment);
            // Half-hourly steps from 06:00 UTC (08:00 Paris) land exactly on Now at 10:00, and
            // that step is the target.
            Assert.Equal(new DateTime(2026, 6, 10, 10, 0, 0), Target("30 0 0 0", "* * - * * * * *"));
            // This is hourly, but only local hours 9 and 17 pass the filter. 09:00 Paris (07:00
            // UTC) has passed, so the run is 17:00 Paris, which is 15:00 UTC.
            Assert.Equal(new DateTime(2026, 6, 10, 15, 0, 0), Target("0 1 0 0", "* 9,17 - * * * * *"));
            // An increment with three fields instead of four is rejected while the event is built.
            Assert.Throws<FormatException>(() => Event("1 0 0", "* * - * * * * *"));
        }

        [Fact]
        public void WeeklyAndMonthlyIntervalsCountFromTheStart()
        {
            // This is daily at 08:00 Paris, and the filter picks the Monday after Wednesday Now,
            // at 06:00 UTC.
            Assert.Equal(new DateTime(2026, 6, 15, 6, 0, 0), Target("0 0 1 0", "* * - 1 1 * * *"));
            // Changing the fifth field from 1 to 5 moves the run a week later, because the
            // interval counts from the start and not from Now.
            Assert.Equal(new DateTime(2026, 6, 22, 6, 0, 0), Target("0 0 1 0", "* * - 1 5 * * *"));
            // Months are counted from January. Every second month gives January, March, May and
            // July, so the next first-of-month is in July. Every fourth month gives January, May
            // and September.
            Assert.Equal(new DateTime(2026, 7, 1, 6, 0, 0), Target("0 0 1 0", "* * - * * 1 * 2"));
            Assert.Equal(new DateTime(2026, 9, 1, 6, 0, 0), Target("0 0 1 0", "* * - * * 1 * 4"));
        }

        [Fact]
        public void NthAndLastWeekdaysOfTheMonth()
        {
            // The second Wednesday of June is Now's own day, but 08:00 Paris is already past, so
            // the run is the second Wednesday of July, the 8th.
            Assert.Equal(new DateTime(2026, 7, 8, 6, 0, 0), Target("0 0 1 0", "* * 2 3 * * * *"));
            // The weekday can be given as a number or a name, and both give the last Friday of
            // June, the 26th.
            Assert.Equal(new DateTime(2026, 6, 26, 6, 0, 0), Target("0 0 1 0", "* * ¤ 5 * * * *"));
            Assert.Equal(new DateTime(2026, 6, 26, 6, 0, 0), Target("0 0 1 0", "* * ¤ friday * * * *"));
        }

        [Fact]
        public void AnEventExpiresWhenItsNextRunIsPastItsExpiration()
        {
            // This is daily at 08:00 Paris, so the next run is the following morning. That is
            // after an expiration at 20:00 today but before one at 09:00 tomorrow.
            Assert.True(Event("0 0 1 0", "* * - * * * * *", expiration: new DateTime(2026, 6, 10, 20, 0, 0)).HasExpired());
            Assert.False(Event("0 0 1 0", "* * - * * * * *", expiration: new DateTime(2026, 6, 11, 9, 0, 0)).HasExpired());
        }

        [Fact]
        public void ALocalTimeSkippedByTheClockChangeRunsAfterTheGap()
        {
            // Each of the three daylight-saving modes places the missing 02:30 differently.
            var start = new DateTime(2027, 3, 14, 2, 30, 0); // New York moves from 02:00 to 03:00 that night
            // When daylight saving is observed, the run moves past the gap to 03:00 at UTC-4,
            // which is 07:00 UTC.
            Assert.Equal(new DateTime(2027, 3, 14, 7, 0, 0), Event("0 0 0 0", "* * - * * * * *", "America/New_York", start).Target);
            // Permanent standard time keeps UTC-5, so 02:30 local is 07:30 UTC.
            Assert.Equal(new DateTime(2027, 3, 14, 7, 30, 0),
                Event("0 0 0 0", "* * - * * * * *", "America/New_York", start, daylightSaving: DaylightSavingTimeEnum.PermanentStandardTime).Target);
            // Permanent daylight time keeps UTC-4, so 02:30 local is 06:30 UTC.
            Assert.Equal(new DateTime(2027, 3, 14, 6, 30, 0),
                Event("0 0 0 0", "* * - * * * * *", "America/New_York", start, daylightSaving: DaylightSavingTimeEnum.PermanentDaylightSavingTime).Target);
        }
    }
}
