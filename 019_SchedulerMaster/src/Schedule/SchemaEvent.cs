/*
 * Wraps a repository schedule event and works out, in the event's time zone, the UTC time at which
 * its task next runs. Initiate must be called after construction: it parses the increment, builds
 * the filters, sets the first Target and saves the operational data. The engine then reads Target,
 * asks HasExpired and calls TryStartTaskAsync. That call starts the task, advances Target by whole
 * increments to the next time a filter allows, and saves again. Once events have a zero increment
 * and are marked expired instead of advanced.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.TimeZones;
using Garvovex.Sense.Common.SchedulerEvent;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Tasks;
using Scheduler.Communication.Wrapper.Repository;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging.Scope;
using Scheduler.Monitoring.Util;

using SystemTime = Garvovex.Sense.Common.SystemTime;

namespace Scheduler.Master.Schedule
{
    public class SchemaEvent
    {
        private readonly ILogScope _log;
        private readonly IScheduledTaskHelper _scheduledTaskHelper;
        private readonly IRepositoryClient _repositoryClient;
        private readonly DateTimeFormatInfo _dateTimeFormatInfo;
        /// <summary>
        /// If 'now' is supplied always use this time instead of system time.
        /// </summary>
        private readonly Func<DateTime> _now;
        /// <summary>
        /// Local time of the current Target in the event's zone. The next Target is counted on from
        /// this value.
        /// </summary>
        private LocalDateTime _scheduleTarget;
        /// <summary>
        /// Passed to every filter check. It is true only while a recurring event's start lies in
        /// the future, and SetNextTarget clears it.
        /// </summary>
        private bool _disableIntervalCheck;

        private readonly List<SchemaEventFilter> _filters = new List<SchemaEventFilter>();

        public SchemaEvent(ILogScope logScope, IScheduledTaskHelper scheduledTaskHelper, IRepositoryClient repositoryClient, Domain.Model.SchemaEvent domainSchemaEvent, DateTimeFormatInfo dateTimeFormatInfo, Func<DateTime> now = null)
        {
            _log = logScope.SubScope(GetType());
            _scheduledTaskHelper = scheduledTaskHelper;
            _repositoryClient = repositoryClient.With(_log);
            _dateTimeFormatInfo = dateTimeFormatInfo;
            _now = now;

            Info = domainSchemaEvent;

            // At least one filter description is required, because target calculation only accepts
            // times that some filter allows.
            if (!domainSchemaEvent.SchemaFilterDescription.Any())
            {
                throw new ArgumentException("SchemaEvent require a filterdescription");
            }
        }

        #region Properties

        public Domain.Model.SchemaEvent Info { get; }
        
        public ITask Task
        {
            get
            {
                // Checked in a fixed order: reload, then user sync, then external program. An
                // event with none throws NotSupportedException, which InitiateTarget catches.
                if (Info.ReloadTask != null)
                {
                    return Info.ReloadTask;
                }

                if (Info.UserSyncTask != null)
                {
                    return Info.UserSyncTask;
                }

                if (Info.ExternalProgramTask != null)
                {
                    return Info.ExternalProgramTask;
                }

                throw new NotSupportedException($"Failed to find Task for Event {Info.ID} with name {Info.Name}");
            }
        }

        private LocalDateTime StartDate { get; set; }
        private LocalDateTime ExpirationDate => LocalDateTime.FromDateTime(Info.ExpirationDate);

        /// <summary>
        /// UTC time the engine compares with now. It is the SQL minimum when invalidated and the
        /// SQL maximum when postponed.
        /// </summary>
        public DateTime Target { get; private set; }
        public TimeSpan Increment { get; private set; }

        /// <summary>
        /// Is this event a once event.
        /// Once is defined by this event containing a 0 TimeSpan Increment.
        /// </summary>
        public bool Once => Increment.TotalSeconds <= 0;

        /// <summary>
        /// Tells if a even has expired. Information is reset upon initialization.
        /// </summary>
        /// <returns>True if expired, otherwise false.</returns>
        public bool OnceExpired { get; set; }

        private DateTime Now
        {
            get
            {
                if (_now == null)
                {
                    return SystemTime.Now;
                }
                return _now();
            }
        }

        #endregion

        #region Initialize

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters")]
        public void Initiate()
        {
            StartDate = LocalDateTime.FromDateTime(Info.StartDate);
            Increment = Garvovex.Sense.Common.SchedulerEvent.SchemaEventSupport.ParseIncrementDescription(Info.IncrementDescription);

            // One filter per description, each anchored at the start date.
            Info.SchemaFilterDescription.ToList()
                .ForEach(description => _filters.Add(new SchemaEventFilter(description, StartDate.ToDateTimeUnspecified(), _dateTimeFormatInfo)));

            InitiateTarget();
            // Saved in silent mode, so a failed save is not logged. The call is not awaited.
            TaskUtil.Separate(Update(true));
        }

        private void InitiateTarget()
        {
            ITask initTask = null;
            const string outputTemplate = "Initial Target for Task (Name/Id) {0}/{1} set to {2} (UTC)";
            try
            {
                // Runs first, so an expired once event returns before Task is read or anything is
                // logged.
                OnceValidation();

                // Has once expired? 
                // Will only occur when the scheduler has been inactive and was unable to run
                // a once event, on starting up again.
                if (OnceExpired)
                {
                    return;
                }

                initTask = Task;

                // A disabled event is postponed rather than given a real Target.
                if (!Info.Enabled)
                {
                    PostponeTarget();
                    return;
                }

                var scheduleStartTime = StartDate;

                if (!Once)
                {
                    // True while the start date, in UTC, is still ahead of now.
                    _disableIntervalCheck = Now < ScheduleHelper.ZoneIntoUtc(Info, StartDate);

                    // Inclusive start, so the start time itself is a candidate. Example: start
                    // 08:00, increment 1 hour, zone time now 10:30 and all times allowed; 08:00,
                    // 09:00 and 10:00 are skipped as past, giving 11:00.
                    scheduleStartTime = CalculateNextTargetScheduleTime(StartDate, exclusiveStartTime: false);
                }

                UpdateTarget(scheduleStartTime);
            }
            catch (NotSupportedException)
            {
                _log.System.Warn("Failed to get Task for Event  (Name/Id) {0}/{1}, set as Disabled.", Info.Name, Info.ID);
                PostponeTarget();
                return;
            }
            catch (DateTimeZoneNotFoundException)
            {
                _log.System.Warn("Failed to set initial Target for Task (Name/Id) {0}/{1}, invalid time zone '{2}'.", Task.Name, Task.ID, Info.TimeZone);
                PostponeTarget();
                return;
            }

            var output = string.Format(CultureInfo.CurrentCulture, outputTemplate, initTask.Name, initTask.ID, Target);
            _log.System.Info(output);
        }

        private void OnceValidation()
        {
            OnceExpired = false;
            // Only a once event whose start, converted to UTC, is before now is expired.
            // OnceExpired is reset first so a repeat call re-evaluates.
            if (!Once || ScheduleHelper.ZoneIntoUtc(Info, StartDate) >= Now)
            {
                return;
            }

            // Target goes to the SQL minimum, which the engine finds passed at once and then
            // removes via HasExpired. Operational data is left unchanged.
            InvalidateTarget(false);
            OnceExpired = true;
        }
        #endregion
        #region Updates

        /// <summary>
        /// Sets next target. Has no effect on an once event.
        /// </summary>
        public void SetNextTarget()
        {
            if (Once)
            {
                return;
            }
            _disableIntervalCheck = false;

            try
            {
                // The Target just reached is recorded as the last event date before it is
                // replaced.
                Info.Operational.LastEventDate = Target;
                // Exclusive start, so counting from the previous local target skips it. Example:
                // previous 11:00, increment 1 hour and now 11:00:01 give 12:00.
                var next = CalculateNextTargetScheduleTime(_scheduleTarget, exclusiveStartTime: true);
                UpdateTarget(next);
            }
            catch (DateTimeZoneNotFoundException)
            {
                _log.System.Warn("Failed to set next Target for Task (Name/Id) {0}/{1}, invalid time zone '{2}'.", Task.Name, Task.ID, Info.TimeZone);
                PostponeTarget();
                return;
            }

            _log.System.Info("Next Target for Task (Name/Id) {0}/{1} set to {2}", Task.Name, Task.ID, Target);
        }

        private LocalDateTime CalculateNextTargetScheduleTime(LocalDateTime startTime, bool exclusiveStartTime)
        {
            var zone = ScheduleHelper.CalculateTimeZone(Info, Now);
            var zonedNow = ScheduleHelper.UtcIntoZone(Now, zone);

            var nextTargetTime = startTime.ToDateTimeUnspecified();
            if (exclusiveStartTime)
            {
                nextTargetTime = nextTargetTime.Add(Increment);
            }

            // Steps by whole increments until the time is not before zone-local now and some
            // filter allows it. Only recurring events get here, since a zero increment would never
            // advance.
            while (nextTargetTime < zonedNow || !AllFiltersValid(nextTargetTime))
            {
                nextTargetTime = nextTargetTime.Add(Increment);
            }

            return LocalDateTime.FromDateTime(nextTargetTime);
        }

        private void UpdateTarget(LocalDateTime scheduleTime)
        {
            // Target and the stored next execution are set together, both the zone time converted
            // to UTC.
            Target = Info.Operational.NextExecution = ScheduleHelper.ZoneIntoUtc(Info, scheduleTime);

            _scheduleTarget = scheduleTime;
        }

        private void InvalidateTarget(bool propagateToOperational)
        {
            Target = DateTimeUtilities.SQLMinValue;
            _scheduleTarget = LocalDateTime.FromDateTime(Target);

            if (propagateToOperational)
            {
                Info.Operational.NextExecution = Target;
            }
        }

        private void PostponeTarget()
        {
            Target = DateTimeUtilities.SQLMaxValue;
            // Target is pushed to the SQL maximum so the engine never finds it passed. The stored
            // next execution is set to the SQL minimum.
            Info.Operational.NextExecution = DateTimeUtilities.SQLMinValue;
        }

        private bool AllFiltersValid(DateTime time)
        {
            // True when at least one filter allows the time, not only when all of them do.
            return _filters.Any(filter => filter.IsAllowed(time, _disableIntervalCheck));
        }

        #endregion

        #region Validation

        public bool HasExpired()
        {
            if (OnceExpired)
            {
                return true;
            }

            try
            {
                // Compares the UTC Target with the expiration date converted from the event's
                // zone. An unknown zone counts as not expired.
                if (Target > ScheduleHelper.ZoneIntoUtc(Info, ExpirationDate))
                {
                    return true;
                }
            }
            catch (DateTimeZoneNotFoundException)
            {
                return false;
            }


            // Nothing above matched .. not expired !
            return false;
        }

        #endregion

        #region Exeute

        public Task<bool> TryStartTaskAsync(IUserInfo userInfo)
        {
            // When disabled, no task is started and Target is not advanced. The result is a
            // finished task holding false.
            if (!Info.Enabled)
            {
                _log.System.Warn("Event {0} with Id {1} is disabled. No task triggered", Info.Name, Info.ID);
                return TaskBuilder.FinishedTask(false);
            }

            PreStartTask();

            // The start task is returned without awaiting it, and Triggered runs right after the
            // start call.
            var result = _scheduledTaskHelper.StartTask(this, userInfo);

            Triggered();

            return result;
        }

        private void Triggered()
        {
            // The SQL minimum check keeps a once event that was already invalidated from being
            // handled twice. SetNextTarget below does nothing for once events.
            if (Once && Target != DateTimeUtilities.SQLMinValue)
            {
                InvalidateTarget(true);
                OnceExpired = true;
            }

            SetNextTarget();

            Info.Operational.TimesTriggered++;

            // Saved without silent mode, so a failed save is logged. The call is not awaited.
            TaskUtil.Separate(Update());
        }

        protected void PreStartTask()
        {
            _log.System.Info("Schema {0} with Id {1} for task {2} with Id {3} activated", Info.Name, Info.ID, Task.Name, Task.ID);
        }

        private async System.Threading.Tasks.Task Update(bool silent = false)
        {
            try
            {
                // Any failure to save is swallowed, and the helper is told of the schedule update
                // either way.
                await _repositoryClient.Put<SchemaEventOperational>(Info.Operational);
            }
            catch (Exception)
            {
                if (!silent)
                {
                    _log.System.Error("Failed to update Event {0} with name {1}", Info.ID, Info.Name);
                }
            }

            _scheduledTaskHelper.TaskScheduleUpdated(this);
        }
        #endregion

        #region Overrides
        
        public override bool Equals(object obj)
        {
            var inner = obj as SchemaEvent;

            // Null or another type gives a null ID, which never equals this ID, so the result is
            // false. List.Remove in the engine relies on this ID comparison.
            return inner?.Info.ID == Info.ID;
        }

        public override int GetHashCode()
        {
            // Based on the ID only, so two instances with the same ID hash alike, matching Equals.
            var hash = 0;

            unchecked
            {
                hash = hash ^ Info.ID.GetHashCode();
            }

            return hash;
        }

        #endregion
    }
}
