/*
 * Checks how a schema event works out its next run time from its Paris time zone, daylight-saving
 * setting, filters and enabled flag. Each test builds a model event through Target. Target wraps
 * it in the scheduling SchemaEvent, whose collaborators are resolved from the shared running
 * scheduler, gives it a fixed clock, and reads Target after Initiate.
 */
using System;
using System.Globalization;
using Garvovex.Sense.ExtendedFramework;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.Master.Schedule;
using Scheduler.Monitoring.Logging.Scope;
using Xunit;
using DomainSchemaEvent = Scheduler.Domain.Model.SchemaEvent;
using SchemaEvent = Scheduler.Master.Schedule.SchemaEvent;

namespace Scheduler.Tests
{
    /// <summary>The next run time of a time-triggered event (time zone, daylight saving, filters, once).</summary>
    [Collection("scheduler")]
    public class ScheduleRuleTests
    {
        private static readonly DateTime Now = new DateTime(2026, 6, 10, 10, 0, 0, DateTimeKind.Utc); // a Wednesday, summer time in Paris
        private readonly SchedulerFixture _scheduler;

        public ScheduleRuleTests(SchedulerFixture scheduler)
        {
            _scheduler = scheduler;
        }

        /// <summary>
        /// The clock is passed in as a lambda that returns Now, so the expected times do not depend
        /// on when the tests run. The start date is 08:00 with no kind, and the tests' expected UTC
        /// values read it as local time in the event's zone.
        /// </summary>
        private DateTime Target(string increment, string filter, DaylightSavingTimeEnum daylightSaving = DaylightSavingTimeEnum.ObserveDaylightSavingTime, bool enabled = true)
        {
            // The domain model holds the event's settings; the Master.Schedule SchemaEvent built
            // from it below is what does the computing.
            var info = new DomainSchemaEvent
            {
                ID = Guid.NewGuid(), Name = "event", Enabled = enabled, TimeZone = "Europe/Paris", DaylightSavingTime = daylightSaving,
                StartDate = new DateTime(2026, 1, 1, 8, 0, 0), ExpirationDate = new DateTime(9999, 1, 1),
                IncrementDescription = increment, SchemaFilterDescription = new[] { filter },
                Operational = new SchemaEventOperational(), ReloadTask = new ReloadTask { ID = Guid.NewGuid(), Name = "reload" }
            };
            var schemaEvent = new SchemaEvent(_scheduler.Resolve<ILogScope>(), _scheduler.Resolve<IScheduledTaskHelper>(),
                _scheduler.Resolve<IRepositoryClient>(), info, CultureInfo.InvariantCulture.DateTimeFormat, () => Now);
            // Target is read only after Initiate has run, and every assertion in this class relies
            // on that order.
            schemaEvent.Initiate();
            return schemaEvent.Target;
        }

        [Fact]
        public void ADailyEventRunsNextAtItsLocalTimeInItsZone()
        {
            // Paris in summer is UTC+2, so 08:00 local is 06:00 UTC. At 10:00 UTC that time has
            // already passed today, so the run moves to the next day. Under permanent standard
            // time the offset is UTC+1, which gives 07:00 UTC.
            Assert.Equal(new DateTime(2026, 6, 11, 6, 0, 0), Target("0 0 1 0", "* * - * * * * *"));
            Assert.Equal(new DateTime(2026, 6, 11, 7, 0, 0), Target("0 0 1 0", "* * - * * * * *", DaylightSavingTimeEnum.PermanentStandardTime));
        }

        [Fact]
        public void AWeekdayFilterSkipsToTheNextAllowedDay()
        {
            // Starting from a Wednesday, the first filter expects a run five days later, on the
            // following Monday, still at 06:00 UTC. The second filter expects the 30th.
            Assert.Equal(new DateTime(2026, 6, 15, 6, 0, 0), Target("0 0 1 0", "* * - 1 * * * *"));
            Assert.Equal(new DateTime(2026, 6, 30, 6, 0, 0), Target("0 0 1 0", "* * - * * ¤ * *"));
        }

        [Fact]
        public void APassedOnceEventAndADisabledEventGetNoRunTime()
        {
            // A once-only event whose start has passed gets the SQL minimum value, and a disabled
            // event gets the SQL maximum, so the two outcomes can be told apart.
            Assert.Equal(DateTimeUtilities.SQLMinValue, Target("0 0 0 0", "* * - * * * * *"));
            Assert.Equal(DateTimeUtilities.SQLMaxValue, Target("0 0 1 0", "* * - * * * * *", enabled: false));
        }
    }
}
