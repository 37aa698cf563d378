/*
 * Checks how the scheduler turns the five log verbosity settings into log levels per facility,
 * using the converter from the shared scheduler fixture. The assertions pin both the mapping and
 * which facilities the result leaves out.
 */
using Garvovex.Sense.Logging;
using Scheduler.Domain.Model;
using Scheduler.Monitoring.Logging;
using Xunit;

namespace Scheduler.Tests
{
    [Collection("scheduler")]
    public class LoggingRuleTests
    {
        private readonly SchedulerFixture _scheduler;

        public LoggingRuleTests(SchedulerFixture scheduler)
        {
            _scheduler = scheduler;
        }

        [Fact]
        public void VerbositySettingsMapToLogLevelsPerFacility()
        {
            var converter = _scheduler.Resolve<ILogVerbositySettingConverter>();
            var levels = converter.Convert(new SchedulerServiceSettingsLogVerbosity
            {
                LogVerbositySystem = LogVerbosityServiceEnum.Debug,
                LogVerbosityTaskExecution = LogVerbosityServiceEnum.Off,
                LogVerbosityService = LogVerbosityServiceEnum.Warning,
                LogVerbosityAuditActivity = LogVerbosityAuditActivityEnum.Extended,
                LogVerbosityAuditSecurity = LogVerbosityAuditActivityEnum.Warning
            });
            Assert.Equal(QSLogLevel.Debug, levels[Facility.SchedulerManager]);
            Assert.Equal(QSLogLevel.Off, levels[Facility.TaskExecution]);
            Assert.Equal(QSLogLevel.Warning, levels[Facility.Service]);
            // Extended audit activity becomes Debug on the task-activity facility.
            Assert.Equal(QSLogLevel.Debug, levels[Facility.ProductionLogTaskActivity]);
            // The audit-activity setting maps only Off, Basic and Extended; the rest falls back to Info.
            Assert.Equal(QSLogLevel.Info, levels[Facility.ProductionLogTaskOperation]);
            // Facilities the settings do not cover are left out of the result instead of being
            // given a default level.
            Assert.False(levels.ContainsKey(Facility.Webservices));
        }
    }
}
