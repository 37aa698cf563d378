/*
 * Groups the per-area log levels of the scheduler service: two audit-activity levels and seven
 * service levels, each a serialized enum under its own camelCase name. The constructor starts the
 * two audit-activity fields at Basic and the seven others at Info, so a new object is fully
 * populated without further calls. Equals compares all nine levels after the type check and the
 * base comparison. GetHashCode folds the same nine into the base hash, which keeps equal objects
 * hashing alike.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "LogVerbosity", FullName = "SchedulerService.Settings.LogVerbosity")]
    public class SchedulerServiceSettingsLogVerbosity : AbstractRepositoryObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [DataMember(Name = "logVerbosityAuditActivity")]
        public LogVerbosityAuditActivityEnum LogVerbosityAuditActivity { get; set; }

        /// <summary>
        /// LogVerbosityAuditSecurity is typed with the audit-activity enum rather than the service
        /// enum, so it takes the same value set as LogVerbosityAuditActivity.
        /// </summary>
        [DataMember(Name = "logVerbosityAuditSecurity")]
        public LogVerbosityAuditActivityEnum LogVerbosityAuditSecurity { get; set; }

        [DataMember(Name = "logVerbosityService")]
        public LogVerbosityServiceEnum LogVerbosityService { get; set; }

        [DataMember(Name = "logVerbosityApplication")]
        public LogVerbosityServiceEnum LogVerbosityApplication { get; set; }

        [DataMember(Name = "logVerbosityAudit")]
        public LogVerbosityServiceEnum LogVerbosityAudit { get; set; }

        [DataMember(Name = "logVerbosityPerformance")]
        public LogVerbosityServiceEnum LogVerbosityPerformance { get; set; }

        [DataMember(Name = "logVerbositySecurity")]
        public LogVerbosityServiceEnum LogVerbositySecurity { get; set; }

        [DataMember(Name = "logVerbositySystem")]
        public LogVerbosityServiceEnum LogVerbositySystem { get; set; }

        [DataMember(Name = "logVerbosityTaskExecution")]
        public LogVerbosityServiceEnum LogVerbosityTaskExecution { get; set; }
        public SchedulerServiceSettingsLogVerbosity()
        {
            this.ID = new Guid();
            this.CreatedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedDate = DateTimeUtilities.SQLMinValue;
            this.ModifiedByUserName = "";
            this.LogVerbosityAuditActivity = LogVerbosityAuditActivityEnum.Basic;
            this.LogVerbosityAuditSecurity = LogVerbosityAuditActivityEnum.Basic;
            this.LogVerbosityService = LogVerbosityServiceEnum.Info;
            this.LogVerbosityApplication = LogVerbosityServiceEnum.Info;
            this.LogVerbosityAudit = LogVerbosityServiceEnum.Info;
            this.LogVerbosityPerformance = LogVerbosityServiceEnum.Info;
            this.LogVerbositySecurity = LogVerbosityServiceEnum.Info;
            this.LogVerbositySystem = LogVerbosityServiceEnum.Info;
            this.LogVerbosityTaskExecution = LogVerbosityServiceEnum.Info;
        }

        public override bool Equals(object obj)
        {
             var that = obj as SchedulerServiceSettingsLogVerbosity;

            // The as cast above returns null both for a null argument and for an object of another
            // type, so this one check covers both cases.
            if (that == null) return false;

            // A single differing level among the nine makes the objects unequal, even though
            // SchedulerServiceSettings leaves this whole object out of its own comparison.
            return base.Equals(that) &&
            this.LogVerbosityAuditActivity.Equals(that.LogVerbosityAuditActivity) &&
            this.LogVerbosityAuditSecurity.Equals(that.LogVerbosityAuditSecurity) &&
            this.LogVerbosityService.Equals(that.LogVerbosityService) && 
            this.LogVerbosityApplication.Equals(that.LogVerbosityApplication) &&
            this.LogVerbosityAudit.Equals(that.LogVerbosityAudit) && 
            this.LogVerbosityPerformance.Equals(that.LogVerbosityPerformance) && 
            this.LogVerbositySecurity.Equals(that.LogVerbositySecurity) && 
            this.LogVerbositySystem.Equals(that.LogVerbositySystem) && 
            this.LogVerbosityTaskExecution.Equals(that.LogVerbosityTaskExecution); 
        }

        public override int GetHashCode()
        {
             // Every term is the field hash times 397, combined with XOR. Because the multiplier
             // is the same for each term, equal values cancel in pairs. With the defaults, the two
             // Basic terms cancel each other and the seven Info terms reduce to a single Info
             // term.
             return base.GetHashCode() 
            ^ this.LogVerbosityAuditActivity.GetHashCode() * 397 
            ^ this.LogVerbosityAuditSecurity.GetHashCode() * 397 
             ^this.LogVerbosityService.GetHashCode() * 397
             ^this.LogVerbosityApplication.GetHashCode() * 397
             ^this.LogVerbosityAudit.GetHashCode() * 397
             ^this.LogVerbosityPerformance.GetHashCode() * 397
             ^this.LogVerbositySecurity.GetHashCode() * 397
             ^this.LogVerbositySystem.GetHashCode() * 397
             ^this.LogVerbosityTaskExecution.GetHashCode() * 397;
        }
    }
}
