/*
 * Stores the repository service's log verbosity settings, one enum value per log area, as a
 * serialized data contract alongside the standard repository ID, timestamps and modifier name.
 * Three enum types are used: LogVerbosityAuditActivityEnum for the audit activity and audit
 * security levels, LogVerbosityLicenseEnum for the license level, and LogVerbosityServiceEnum for
 * the other ten. The constructor sets the two audit levels to Basic and all others to Info. Equals
 * and GetHashCode cover all thirteen levels, so changing any one of them makes two settings
 * objects unequal.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "LogVerbosity", FullName = "RepositoryService.Settings.LogVerbosity")]
    public class RepositoryServiceSettingsLogVerbosity : AbstractRepositoryObject
    {
        [DataMember(Name = "id")]
        [InCondensed]
        public override Guid ID { get; set; }
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "logVerbosityAuditActivity")]
        public LogVerbosityAuditActivityEnum LogVerbosityAuditActivity { get; set; }

        /// <summary>
        /// Uses LogVerbosityAuditActivityEnum, the same enum as the activity level above, so both
        /// take the same set of values.
        /// </summary>
        [DataMember(Name = "logVerbosityAuditSecurity")]
        public LogVerbosityAuditActivityEnum LogVerbosityAuditSecurity { get; set; }

        [DataMember(Name = "logVerbosityService")]
        public LogVerbosityServiceEnum LogVerbosityService { get; set; }

        [DataMember(Name = "logVerbosityApplication")]
        public LogVerbosityServiceEnum LogVerbosityApplication { get; set; }

        /// <summary>
        /// Despite the audit name, this level uses LogVerbosityServiceEnum, unlike the two audit
        /// levels above.
        /// </summary>
        [DataMember(Name = "logVerbosityAudit")]
        public LogVerbosityServiceEnum LogVerbosityAudit { get; set; }

        /// <summary>
        /// The only member typed LogVerbosityLicenseEnum; its Info default is a member of that
        /// enum, not of LogVerbosityServiceEnum.
        /// </summary>
        [DataMember(Name = "logVerbosityLicense")]
        public LogVerbosityLicenseEnum LogVerbosityLicense { get; set; }

        [DataMember(Name = "logVerbosityManagementConsole")]
        public LogVerbosityServiceEnum LogVerbosityManagementConsole { get; set; }

        [DataMember(Name = "logVerbosityPerformance")]
        public LogVerbosityServiceEnum LogVerbosityPerformance { get; set; }

        [DataMember(Name = "logVerbositySecurity")]
        public LogVerbosityServiceEnum LogVerbositySecurity { get; set; }

        [DataMember(Name = "logVerbositySynchronization")]
        public LogVerbosityServiceEnum LogVerbositySynchronization { get; set; }

        [DataMember(Name = "logVerbositySystem")]
        public LogVerbosityServiceEnum LogVerbositySystem { get; set; }

        [DataMember(Name = "logVerbosityUserManagement")]
        public LogVerbosityServiceEnum LogVerbosityUserManagement { get; set; }

        [DataMember(Name = "logVerbosityRuleAudit")]
        public LogVerbosityServiceEnum LogVerbosityRuleAudit { get; set; }

        public RepositoryServiceSettingsLogVerbosity()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            // Default values
            LogVerbosityAuditActivity = LogVerbosityAuditActivityEnum.Basic;
            LogVerbosityAuditSecurity = LogVerbosityAuditActivityEnum.Basic;
            LogVerbosityService = LogVerbosityServiceEnum.Info;
            LogVerbosityApplication = LogVerbosityServiceEnum.Info;
            LogVerbosityAudit = LogVerbosityServiceEnum.Info;
            LogVerbosityLicense = LogVerbosityLicenseEnum.Info;
            LogVerbosityManagementConsole = LogVerbosityServiceEnum.Info;
            LogVerbosityPerformance = LogVerbosityServiceEnum.Info;
            LogVerbositySecurity = LogVerbosityServiceEnum.Info;
            LogVerbositySynchronization = LogVerbosityServiceEnum.Info;
            LogVerbositySystem = LogVerbosityServiceEnum.Info;
            LogVerbosityUserManagement = LogVerbosityServiceEnum.Info;
            LogVerbosityRuleAudit = LogVerbosityServiceEnum.Info;
        }

        /// <summary>
        /// Compares all thirteen levels one by one after the base check; the &amp;&amp; chain stops
        /// at the first mismatch, and an object of another type gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            RepositoryServiceSettingsLogVerbosity other = obj as RepositoryServiceSettingsLogVerbosity;
            return ((other != null) &&
                    (base.Equals(other)) &&
                    (this.LogVerbosityAuditActivity.Equals(other.LogVerbosityAuditActivity)) &&
                    (this.LogVerbosityAuditSecurity.Equals(other.LogVerbosityAuditSecurity)) &&
                    (this.LogVerbosityService.Equals(other.LogVerbosityService)) &&
                    (this.LogVerbosityApplication.Equals(other.LogVerbosityApplication)) &&
                    (this.LogVerbosityAudit.Equals(other.LogVerbosityAudit)) &&
                    (this.LogVerbosityLicense.Equals(other.LogVerbosityLicense)) &&
                    (this.LogVerbosityManagementConsole.Equals(other.LogVerbosityManagementConsole)) &&
                    (this.LogVerbosityPerformance.Equals(other.LogVerbosityPerformance)) &&
                    (this.LogVerbositySecurity.Equals(other.LogVerbositySecurity)) &&
                    (this.LogVerbositySynchronization.Equals(other.LogVerbositySynchronization)) &&
                    (this.LogVerbositySystem.Equals(other.LogVerbositySystem)) &&
                    (this.LogVerbosityUserManagement.Equals(other.LogVerbosityUserManagement)) &&
                    (this.LogVerbosityRuleAudit.Equals(other.LogVerbosityRuleAudit)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each level's enum hash times 397 is XORed into the base hash, unchecked. Because
                // every term uses the same multiplier and XOR ignores order, two objects holding
                // the same values in different properties can hash alike, and Equals still tells
                // them apart. A level added to Equals belongs here as well.
                var hashCode = base.GetHashCode();
                hashCode = hashCode ^ (LogVerbosityAuditActivity.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityAuditSecurity.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityService.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityApplication.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityAudit.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityLicense.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityManagementConsole.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityPerformance.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbositySecurity.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbositySynchronization.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbositySystem.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityUserManagement.GetHashCode() * 397);
                hashCode = hashCode ^ (LogVerbosityRuleAudit.GetHashCode() * 397);
                return hashCode;
            }
        }
    }
}
