/*
 * Defines the settings model for a repository service: a root RepositoryServiceSettings plus four
 * nested data-contract classes for the external certificate, synchronization, cleaning agent and
 * log verbosity. Every class derives from AbstractRepositoryObject, overrides the four audit
 * members with their own serialized names, and seeds its values in its constructor. The root
 * constructor builds one default instance of each nested class, so a new settings object carries
 * the full default tree. Each class's Equals and GetHashCode cover only its own scalar members
 * plus the base result. The root therefore compares only UseRuleTrace and never looks into the
 * nested objects.
 */
using Proxy.Domain.Model;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Each nested settings object is held by reference, and each is serialized as its own data
    /// contract under the member name shown.
    /// </summary>
    [DataContract]
    public class RepositoryServiceSettings : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "externalCertificate")]
        public RepositoryServiceSettingsExternalCert ExternalCertificate { get; set; }

        [DataMember(Name = "synchronization")]
        public RepositoryServiceSettingsSynchronization Synchronization { get; set; }

        [DataMember(Name = "cleaningAgent")]
        public RepositoryServiceSettingsCleaningAgent CleaningAgent { get; set; }

        [DataMember(Name = "logVerbosity")]
        public RepositoryServiceSettingsLogVerbosity LogVerbosity { get; set; }

        [DataMember(Name = "useRuleTrace")]
        public bool UseRuleTrace { get; set; }

        /// <summary>
        /// All four nested settings objects are created here with their own constructor defaults,
        /// so none is null after construction. UseRuleTrace starts false.
        /// </summary>
        public RepositoryServiceSettings()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            ExternalCertificate = new RepositoryServiceSettingsExternalCert();
            Synchronization = new RepositoryServiceSettingsSynchronization();
            CleaningAgent = new RepositoryServiceSettingsCleaningAgent();
            LogVerbosity = new RepositoryServiceSettingsLogVerbosity();
            UseRuleTrace = false;
        }
        
        /// <summary>
        /// Only UseRuleTrace is compared besides base.Equals. Two settings objects whose
        /// certificate, synchronization, cleaning or logging values differ still count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RepositoryServiceSettings;
            if (other == null) return false;
            return base.Equals(other) && UseRuleTrace.Equals(other.UseRuleTrace);
        }

        /// <summary>
        /// Boolean.GetHashCode gives 1 for true and 0 for false. True therefore XORs 397 into the
        /// base hash, and false leaves the base hash unchanged.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ UseRuleTrace.GetHashCode() * 397;
        }
    }

    /// <summary>
    /// RepositoryServiceSettingsCleaningAgent holds three integer settings for the cleaning agent.
    /// </summary>
    [DataContract]
    public class RepositoryServiceSettingsCleaningAgent : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "cleaningInterval")]
        public int CleaningInterval { get; set; }

        [DataMember(Name = "databaseCleaningThreshold")]
        public int DatabaseCleaningThreshold { get; set; }

        [DataMember(Name = "inMemoryCleaningThreshold")]
        public int InMemoryCleaningThreshold { get; set; }

        /// <summary>
        /// The defaults are CleaningInterval 1440, DatabaseCleaningThreshold 7 and
        /// InMemoryCleaningThreshold 120.
        /// </summary>
        public RepositoryServiceSettingsCleaningAgent()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CleaningInterval = 1440;
            DatabaseCleaningThreshold = 7;
            InMemoryCleaningThreshold = 120;
        }
        
        /// <summary>
        /// All three integers must match, along with base.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RepositoryServiceSettingsCleaningAgent;
            if (other == null) return false;
            return base.Equals(other) && CleaningInterval.Equals(other.CleaningInterval) && DatabaseCleaningThreshold.Equals(other.DatabaseCleaningThreshold) && InMemoryCleaningThreshold.Equals(other.InMemoryCleaningThreshold);
        }

        /// <summary>
        /// Int32.GetHashCode returns the value itself, so each term is value * 397. With the
        /// defaults that gives 1440*397 = 571680, 7*397 = 2779 and 120*397 = 47640, all XORed into
        /// the base hash. In the default unchecked context, large values wrap on multiplication
        /// instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ CleaningInterval.GetHashCode() * 397 ^ DatabaseCleaningThreshold.GetHashCode() * 397 ^ InMemoryCleaningThreshold.GetHashCode() * 397;
        }
    }

    /// <summary>
    /// RepositoryServiceSettingsExternalCert holds a certificate name and thumbprint as plain
    /// strings.
    /// </summary>
    [DataContract]
    public class RepositoryServiceSettingsExternalCert : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "thumbPrint")]
        public string ThumbPrint { get; set; }

        /// <summary>
        /// Name and ThumbPrint start as "" rather than null.
        /// </summary>
        public RepositoryServiceSettingsExternalCert()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            Name = "";
            ThumbPrint = "";
        }
        
        /// <summary>
        /// Both strings use ordinal, case-sensitive comparison, and a null matches only null. A
        /// thumbprint that differs only in letter case therefore counts as a different value.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RepositoryServiceSettingsExternalCert;
            if (other == null) return false;
            return base.Equals(other) && (Name == null ? other.Name == null : Name.Equals(other.Name)) && (ThumbPrint == null ? other.ThumbPrint == null : ThumbPrint.Equals(other.ThumbPrint));
        }

        /// <summary>
        /// A null Name or ThumbPrint contributes 0 before the multiply, so it adds nothing to the
        /// XOR.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ (Name != null ? Name.GetHashCode() : 0) * 397 ^ (ThumbPrint != null ? ThumbPrint.GetHashCode() : 0) * 397;
        }
    }

    /// <summary>
    /// RepositoryServiceSettingsLogVerbosity holds one verbosity level per log area. It uses three
    /// enum types: LogVerbosityAuditActivityEnum for the audit activity and audit security areas,
    /// LogVerbosityLicenseEnum for licensing, and LogVerbosityServiceEnum for the rest.
    /// </summary>
    [DataContract]
    public class RepositoryServiceSettingsLogVerbosity : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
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
        /// LogVerbosityAuditSecurity shares LogVerbosityAuditActivityEnum with
        /// LogVerbosityAuditActivity, so both accept the same set of levels.
        /// </summary>
        [DataMember(Name = "logVerbosityAuditSecurity")]
        public LogVerbosityAuditActivityEnum LogVerbosityAuditSecurity { get; set; }

        [DataMember(Name = "logVerbosityService")]
        public LogVerbosityServiceEnum LogVerbosityService { get; set; }

        [DataMember(Name = "logVerbosityApplication")]
        public LogVerbosityServiceEnum LogVerbosityApplication { get; set; }

        [DataMember(Name = "logVerbosityAudit")]
        public LogVerbosityServiceEnum LogVerbosityAudit { get; set; }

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

        /// <summary>
        /// The two audit-activity-typed members start at Basic, and every other area starts at Info
        /// of its own enum type.
        /// </summary>
        public RepositoryServiceSettingsLogVerbosity()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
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
        /// All thirteen verbosity members must match, along with base.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RepositoryServiceSettingsLogVerbosity;
            if (other == null) return false;
            return base.Equals(other) && LogVerbosityAuditActivity.Equals(other.LogVerbosityAuditActivity) && LogVerbosityAuditSecurity.Equals(other.LogVerbosityAuditSecurity) && LogVerbosityService.Equals(other.LogVerbosityService) && LogVerbosityApplication.Equals(other.LogVerbosityApplication) && LogVerbosityAudit.Equals(other.LogVerbosityAudit) && LogVerbosityLicense.Equals(other.LogVerbosityLicense) && LogVerbosityManagementConsole.Equals(other.LogVerbosityManagementConsole) && LogVerbosityPerformance.Equals(other.LogVerbosityPerformance) && LogVerbositySecurity.Equals(other.LogVerbositySecurity) && LogVerbositySynchronization.Equals(other.LogVerbositySynchronization) && LogVerbositySystem.Equals(other.LogVerbositySystem) && LogVerbosityUserManagement.Equals(other.LogVerbosityUserManagement) && LogVerbosityRuleAudit.Equals(other.LogVerbosityRuleAudit);
        }

        /// <summary>
        /// Each enum's hash comes from its underlying value, which is multiplied by 397 and XORed
        /// in. Two areas holding the same level produce equal terms that cancel each other in the
        /// XOR.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ LogVerbosityAuditActivity.GetHashCode() * 397 ^ LogVerbosityAuditSecurity.GetHashCode() * 397 ^ LogVerbosityService.GetHashCode() * 397 ^ LogVerbosityApplication.GetHashCode() * 397 ^ LogVerbosityAudit.GetHashCode() * 397 ^ LogVerbosityLicense.GetHashCode() * 397 ^ LogVerbosityManagementConsole.GetHashCode() * 397 ^ LogVerbosityPerformance.GetHashCode() * 397 ^ LogVerbositySecurity.GetHashCode() * 397 ^ LogVerbositySynchronization.GetHashCode() * 397 ^ LogVerbositySystem.GetHashCode() * 397 ^ LogVerbosityUserManagement.GetHashCode() * 397 ^ LogVerbosityRuleAudit.GetHashCode() * 397;
        }
    }

    /// <summary>
    /// RepositoryServiceSettingsSynchronization holds two integer intervals and a long size
    /// interval for synchronization and snapshots.
    /// </summary>
    [DataContract]
    public class RepositoryServiceSettingsSynchronization : AbstractRepositoryObject, IProxyModelObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        [DataMember(Name = "synchronizationInterval")]
        public int SynchronizationInterval { get; set; }

        [DataMember(Name = "snapshotTimeInterval")]
        public int SnapshotTimeInterval { get; set; }

        [DataMember(Name = "snapshotSizeInterval")]
        public long SnapshotSizeInterval { get; set; }

        /// <summary>
        /// The defaults are SynchronizationInterval 15000, SnapshotTimeInterval 14400 and
        /// SnapshotSizeInterval 10000.
        /// </summary>
        public RepositoryServiceSettingsSynchronization()
        {
            ID = default(Guid);
            CreatedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedDate = Garvovex.Sense.ExtendedFramework.DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            SynchronizationInterval = 15000;
            SnapshotTimeInterval = 14400;
            SnapshotSizeInterval = 10000L;
        }
        
        /// <summary>
        /// All three values must match, along with base.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RepositoryServiceSettingsSynchronization;
            if (other == null) return false;
            return base.Equals(other) && SynchronizationInterval.Equals(other.SynchronizationInterval) && SnapshotTimeInterval.Equals(other.SnapshotTimeInterval) && SnapshotSizeInterval.Equals(other.SnapshotSizeInterval);
        }

        /// <summary>
        /// With the defaults, the terms are 15000*397 = 5955000, 14400*397 = 5716800 and 10000*397
        /// = 3970000. For the long member, Int64.GetHashCode equals the value itself while the
        /// value is non-negative and below 2^31.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode() ^ SynchronizationInterval.GetHashCode() * 397 ^ SnapshotTimeInterval.GetHashCode() * 397 ^ SnapshotSizeInterval.GetHashCode() * 397;
        }
    }
}
