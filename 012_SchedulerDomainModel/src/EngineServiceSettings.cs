/*
 * Holds engine service settings as a data contract whose properties carry camelCase wire names, so
 * renaming a C# property keeps the wire format while editing a Name string changes it. The
 * constructor assigns a default to each property. Equals first defers to base.Equals and then
 * compares the settings one by one. GetHashCode starts from the base hash and XORs in one term per
 * compared setting. The two methods must stay in step: a setting hashed but not compared would let
 * equal instances hash differently.
 */
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    /// <summary>
    /// Resource names come from ResourceAttribute, which only stores the two strings; the four
    /// overrides below let the base class's identity and audit members carry this contract's own
    /// wire names.
    /// </summary>
    [DataContract]
    [Resource(Name = "Settings", FullName = "EngineService.Settings")]
    public class EngineServiceSettings : AbstractRepositoryObject
    {
        /// <summary>
        /// Written as id and marked InCondensed; the constructor starts it at Guid.Empty until a
        /// caller assigns one.
        /// </summary>
        [DataMember(Name = "id")]
        [InCondensed]
        public override Guid ID { get; set; }

        /// <summary>
        /// Both dates start at DateTimeUtilities.SQLMinValue from the constructor, not at
        /// DateTime's default.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Starts as an empty string, so a freshly constructed instance does not hold a null
        /// modifier name.
        /// </summary>
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        /// <summary>
        /// The constructor gives each instance its own new one-element array, so editing one
        /// instance's ports cannot change another's.
        /// </summary>
        [DataMember(Name = "listenerPorts")]
        public int[] ListenerPorts { get; set; }
        /// <summary>
        /// Defaults to true; it is the first setting Equals checks after base.Equals.
        /// </summary>
        [DataMember(Name = "overlayDocuments")]
        public bool OverlayDocuments { get; set; }
        /// <summary>
        /// Defaults to 30; like the other int settings, the auto-property accepts any value,
        /// including zero or negatives.
        /// </summary>
        [DataMember(Name = "autosaveInterval")]
        public int AutosaveInterval { get; set; }
        /// <summary>
        /// Defaults to 28800; multiplied by 397 in GetHashCode it gives 11,433,600, well inside int
        /// range.
        /// </summary>
        [DataMember(Name = "documentTimeout")]
        public int DocumentTimeout { get; set; }

        /// <summary>
        /// Equals treats two null directories as equal and GetHashCode hashes null as 0; the
        /// constructor starts this one as an empty string.
        /// </summary>
        [DataMember(Name = "tableFilesDirectory")]
        public string TableFilesDirectory { get; set; }
        /// <summary>
        /// Compared ordinally and case-sensitively, so two paths that differ only in letter case or
        /// a trailing backslash make the instances unequal.
        /// </summary>
        [DataMember(Name = "documentDirectory")]
        public string DocumentDirectory { get; set; }
        /// <summary>
        /// Defaults to 100 and, like each int here, enters the hash as its value times 397, so 100
        /// adds 39,700.
        /// </summary>
        [DataMember(Name = "genericUndoBufferMaxSize")]
        public int GenericUndoBufferMaxSize { get; set; }

        /// <summary>
        /// Defaults to true; as a bool it adds 397 to the hash when true and nothing when false.
        /// </summary>
        [DataMember(Name = "qvLogEnabled")]
        public bool QvLogEnabled { get; set; }
        /// <summary>
        /// Defaults to 5; the property is a plain int and the class does not convert or check the
        /// interval.
        /// </summary>
        [DataMember(Name = "globalLogMinuteInterval")]
        public int GlobalLogMinuteInterval { get; set; }

        /// <summary>
        /// The two audit settings use LogVerbosityAuditActivityEnum and default to Basic; the ten
        /// settings from ServiceLogVerbosity to SseLogVerbosity use LogVerbosityServiceEnum
        /// instead, so a value of one enum cannot be assigned to the other without a cast.
        /// </summary>
        [DataMember(Name = "auditActivityLogVerbosity")]
        public LogVerbosityAuditActivityEnum AuditActivityLogVerbosity { get; set; }
        [DataMember(Name = "auditSecurityLogVerbosity")]
        public LogVerbosityAuditActivityEnum AuditSecurityLogVerbosity { get; set; }

        /// <summary>
        /// Of the ten LogVerbosityServiceEnum settings, the constructor sets Service, System,
        /// Performance, Session and Sse to Info and the other five to Off.
        /// </summary>
        [DataMember(Name = "serviceLogVerbosity")]
        public LogVerbosityServiceEnum ServiceLogVerbosity { get; set; }

        [DataMember(Name = "systemLogVerbosity")]
        public LogVerbosityServiceEnum SystemLogVerbosity { get; set; }

        [DataMember(Name = "performanceLogVerbosity")]
        public LogVerbosityServiceEnum PerformanceLogVerbosity { get; set; }

        [DataMember(Name = "httpTrafficLogVerbosity")]
        public LogVerbosityServiceEnum HttpTrafficLogVerbosity { get; set; }

        [DataMember(Name = "externalServicesLogVerbosity")]
        public LogVerbosityServiceEnum ExternalServicesLogVerbosity { get; set; }

        [DataMember(Name = "qixPerformanceLogVerbosity")]
        public LogVerbosityServiceEnum QixPerformanceLogVerbosity { get; set; }

        [DataMember(Name = "auditLogVerbosity")]
        public LogVerbosityServiceEnum AuditLogVerbosity { get; set; }

        [DataMember(Name = "sessionLogVerbosity")]
        public LogVerbosityServiceEnum SessionLogVerbosity { get; set; }

        [DataMember(Name = "trafficLogVerbosity")]
        public LogVerbosityServiceEnum TrafficLogVerbosity { get; set; }

        [DataMember(Name = "sseLogVerbosity")]
        public LogVerbosityServiceEnum SseLogVerbosity { get; set; }

        /// <summary>
        /// Defaults to true; compared by value in Equals like the other bool switches.
        /// </summary>
        [DataMember(Name = "allowDataLineage")]
        public bool AllowDataLineage { get; set; }

        /// <summary>
        /// Low and high percentages default to 70 and 90; the setters do not compare the two.
        /// </summary>
        [DataMember(Name = "workingSetSizeLoPct")]
        public int WorkingSetSizeLoPct { get; set; }
        [DataMember(Name = "workingSetSizeHiPct")]
        public int WorkingSetSizeHiPct { get; set; }
        /// <summary>
        /// Defaults to 2; the class attaches no meaning to the number beyond storing, comparing and
        /// hashing it.
        /// </summary>
        [DataMember(Name = "workingSetSizeMode")]
        public int WorkingSetSizeMode { get; set; }
        /// <summary>
        /// A double compared with double.Equals, under which NaN equals NaN, so two instances both
        /// holding NaN still compare equal; defaults to 0.
        /// </summary>
        [DataMember(Name = "cpuThrottlePercentage")]
        public double CpuThrottlePercentage { get; set; }
        /// <summary>
        /// Defaults to true; true against false here is enough to make two otherwise identical
        /// instances unequal.
        /// </summary>
        [DataMember(Name = "standardReload")]
        public bool StandardReload { get; set; }
        /// <summary>
        /// Sixteen core-mask ints follow: MaxCoreMask and its Hi, Grp1, Grp1Hi, Grp2, Grp2Hi, Grp3
        /// and Grp3Hi variants, each paired with a Persisted twin, all defaulting to -1 and all
        /// compared and hashed one by one.
        /// </summary>
        [DataMember(Name = "maxCoreMaskPersisted")]
        public int MaxCoreMaskPersisted { get; set; }
        /// <summary>
        /// MaxCoreMask and its Persisted twin start equal at -1; nothing in this class keeps the
        /// two in step afterwards, since each has its own setter.
        /// </summary>
        [DataMember(Name = "maxCoreMask")]
        public int MaxCoreMask { get; set; }
        [DataMember(Name = "maxCoreMaskHiPersisted")]
        public int MaxCoreMaskHiPersisted { get; set; }
        [DataMember(Name = "maxCoreMaskHi")]
        public int MaxCoreMaskHi { get; set; }
        [DataMember(Name = "maxCoreMaskGrp1Persisted")]
        public int MaxCoreMaskGrp1Persisted { get; set; }
        [DataMember(Name = "maxCoreMaskGrp1")]
        public int MaxCoreMaskGrp1 { get; set; }
        [DataMember(Name = "maxCoreMaskGrp1HiPersisted")]
        public int MaxCoreMaskGrp1HiPersisted { get; set; }
        [DataMember(Name = "maxCoreMaskGrp1Hi")]
        public int MaxCoreMaskGrp1Hi { get; set; }
        [DataMember(Name = "maxCoreMaskGrp2Persisted")]
        public int MaxCoreMaskGrp2Persisted { get; set; }
        [DataMember(Name = "maxCoreMaskGrp2")]
        public int MaxCoreMaskGrp2 { get; set; }
        [DataMember(Name = "maxCoreMaskGrp2HiPersisted")]
        public int MaxCoreMaskGrp2HiPersisted { get; set; }
        [DataMember(Name = "maxCoreMaskGrp2Hi")]
        public int MaxCoreMaskGrp2Hi { get; set; }
        [DataMember(Name = "maxCoreMaskGrp3Persisted")]
        public int MaxCoreMaskGrp3Persisted { get; set; }
        [DataMember(Name = "maxCoreMaskGrp3")]
        public int MaxCoreMaskGrp3 { get; set; }
        [DataMember(Name = "maxCoreMaskGrp3HiPersisted")]
        public int MaxCoreMaskGrp3HiPersisted { get; set; }
        [DataMember(Name = "maxCoreMaskGrp3Hi")]
        public int MaxCoreMaskGrp3Hi { get; set; }

        /// <summary>
        /// ObjectTimeLimitSec defaults to 60 while the export and reload limits default to -1; the
        /// class does not interpret either value.
        /// </summary>
        [DataMember(Name = "objectTimeLimitSec")]
        public int ObjectTimeLimitSec { get; set; }
        /// <summary>
        /// Defaults to -1, the same as ReloadTimeLimitSec, so these two default terms cancel in the
        /// hash.
        /// </summary>
        [DataMember(Name = "exportTimeLimitSec")]
        public int ExportTimeLimitSec { get; set; }
        [DataMember(Name = "reloadTimeLimitSec")]
        public int ReloadTimeLimitSec { get; set; }

        /// <summary>
        /// Defaults to true and sits between the time and memory limits in both the Equals chain
        /// and the hash.
        /// </summary>
        [DataMember(Name = "createSearchIndexOnReloadEnabled")]
        public bool CreateSearchIndexOnReloadEnabled { get; set; }

        /// <summary>
        /// The three memory limits are long, so values above int.MaxValue such as 3,000,000,000
        /// fit; HyperCubeMemoryLimit defaults to 0 and the other two to -1.
        /// </summary>
        [DataMember(Name = "hyperCubeMemoryLimit")]
        public long HyperCubeMemoryLimit { get; set; }
        [DataMember(Name = "exportMemoryLimit")]
        public long ExportMemoryLimit { get; set; }
        /// <summary>
        /// Defaults to -1 like ExportMemoryLimit; as longs both hash to the same int and so cancel
        /// in GetHashCode.
        /// </summary>
        [DataMember(Name = "reloadMemoryLimit")]
        public long ReloadMemoryLimit { get; set; }
        /// <summary>
        /// Defaults to 4748, one above the single default listener port 4747.
        /// </summary>
        [DataMember(Name = "qrsHttpNotificationPort")]
        public int QrsHttpNotificationPort { get; set; }
        /// <summary>
        /// Runs base() first and then assigns a default to each property declared in this class, so
        /// a new instance reflects these values rather than the property types' defaults.
        /// </summary>
        public EngineServiceSettings() : base()
        {
            // The four identity and audit members are set here even though they override base
            // members, so these values replace anything the base constructor assigned to them.
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = String.Empty;

            // The array is created per call to the constructor, so two new instances hold
            // different array objects with equal contents.
            ListenerPorts = new int[] { 4747 };
            OverlayDocuments = true;
            AutosaveInterval = 30;
            DocumentTimeout = 28800; //8 hours
            TableFilesDirectory = String.Empty;
            // The @ verbatim literal keeps each backslash literal, so the stored default ends in
            // one backslash, which Equals compares character for character.
            DocumentDirectory = @"C:\ProgramData\Garvovex\Sense\Apps\";
            GenericUndoBufferMaxSize = 100;
            QvLogEnabled = true;
            GlobalLogMinuteInterval = 5;
            AuditActivityLogVerbosity = LogVerbosityAuditActivityEnum.Basic;
            AuditSecurityLogVerbosity = LogVerbosityAuditActivityEnum.Basic;
            ServiceLogVerbosity = LogVerbosityServiceEnum.Info;
            SystemLogVerbosity = LogVerbosityServiceEnum.Info;
            PerformanceLogVerbosity = LogVerbosityServiceEnum.Info;
            // HttpTrafficLogVerbosity starts a run of three Off defaults; AuditLogVerbosity and
            // TrafficLogVerbosity are the other two.
            HttpTrafficLogVerbosity = LogVerbosityServiceEnum.Off;
            ExternalServicesLogVerbosity = LogVerbosityServiceEnum.Off;
            QixPerformanceLogVerbosity = LogVerbosityServiceEnum.Off;
            AuditLogVerbosity = LogVerbosityServiceEnum.Off;
            SessionLogVerbosity = LogVerbosityServiceEnum.Info;
            TrafficLogVerbosity = LogVerbosityServiceEnum.Off;
            SseLogVerbosity = LogVerbosityServiceEnum.Info;
            AllowDataLineage = true;
            WorkingSetSizeLoPct = 70;
            WorkingSetSizeHiPct = 90;
            WorkingSetSizeMode = 2;
            CpuThrottlePercentage = 0;
            StandardReload = true;
            // All sixteen mask defaults are -1; in GetHashCode each contributes -1 × 397 = -397,
            // and sixteen equal XOR terms cancel to 0, so default masks leave the hash unchanged.
            MaxCoreMaskPersisted = -1;
            MaxCoreMask = -1;
            MaxCoreMaskHiPersisted = -1;
            MaxCoreMaskHi = -1;
            MaxCoreMaskGrp1Persisted = -1;
            MaxCoreMaskGrp1 = -1;
            MaxCoreMaskGrp1HiPersisted = -1;
            MaxCoreMaskGrp1Hi = -1;
            MaxCoreMaskGrp2Persisted = -1;
            MaxCoreMaskGrp2 = -1;
            MaxCoreMaskGrp2HiPersisted = -1;
            MaxCoreMaskGrp2Hi = -1;
            MaxCoreMaskGrp3Persisted = -1;
            MaxCoreMaskGrp3 = -1;
            MaxCoreMaskGrp3HiPersisted = -1;
            MaxCoreMaskGrp3Hi = -1;
            // ObjectTimeLimitSec is the only time limit whose default is not -1.
            ObjectTimeLimitSec = 60;
            ExportTimeLimitSec = -1;
            ReloadTimeLimitSec = -1;

            CreateSearchIndexOnReloadEnabled = true;
            HyperCubeMemoryLimit = 0;
            ExportMemoryLimit = -1;
            ReloadMemoryLimit = -1;
            QrsHttpNotificationPort = 4748;
        }

        /// <summary>
        /// Reports equality only for another EngineServiceSettings, or a subclass of it, whose
        /// base.Equals result and each compared setting match. The nested ifs stop at the first
        /// mismatch and fall through to the single return false at the end, so adding a setting
        /// means nesting one more if inside the innermost block and adding a matching line to
        /// GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The as cast yields null for a null argument or any other type, which routes those
            // cases straight to return false without an exception.
            EngineServiceSettings toCompare = obj as EngineServiceSettings;
            if (toCompare != null)
            {
                // Whatever AbstractRepositoryObject treats as equal gates everything below; if it
                // reports false, no setting of this class is examined.
                if (base.Equals(toCompare))
                {
                    // Value-type Equals on bools, ints, enums and longs compares the stored
                    // values, e.g. AutosaveInterval 30 against 30 passes while 30 against 60 ends
                    // the chain with false.
                    if (OverlayDocuments.Equals(toCompare.OverlayDocuments))
                    {
                        if (AutosaveInterval.Equals(toCompare.AutosaveInterval))
                        {
                            if (DocumentTimeout.Equals(toCompare.DocumentTimeout))
                            {
                                // Null-safe string check: both null counts as equal; a null here
                                // against a non-null there fails via the ternary, and a non-null
                                // here against null fails because string.Equals returns false for
                                // null.
                                if (TableFilesDirectory == null ? toCompare.TableFilesDirectory == null : TableFilesDirectory.Equals(toCompare.TableFilesDirectory))
                                {
                                    // string.Equals is ordinal and case-sensitive, so C:\Apps\
                                    // against c:\apps\ fails.
                                    if (DocumentDirectory == null ? toCompare.DocumentDirectory == null : DocumentDirectory.Equals(toCompare.DocumentDirectory))
                                    {
                                        if (GenericUndoBufferMaxSize.Equals(toCompare.GenericUndoBufferMaxSize))
                                        {
                                            if (QvLogEnabled.Equals(toCompare.QvLogEnabled))
                                            {
                                                if (GlobalLogMinuteInterval.Equals(toCompare.GlobalLogMinuteInterval))
                                                {
                                                    // The two audit verbosities compare as
                                                    // LogVerbosityAuditActivityEnum values and the ten
                                                    // that follow as LogVerbosityServiceEnum values; in
                                                    // both cases equality means the same enum value.
                                                    if (AuditActivityLogVerbosity.Equals(toCompare.AuditActivityLogVerbosity))
                                                    {
                                                        if (AuditSecurityLogVerbosity.Equals(toCompare.AuditSecurityLogVerbosity))
                                                        {
                                                            if (ServiceLogVerbosity.Equals(toCompare.ServiceLogVerbosity))
                                                            {
                                                                if (SystemLogVerbosity.Equals(toCompare.SystemLogVerbosity))
                                                                {
                                                                    if (PerformanceLogVerbosity.Equals(toCompare.PerformanceLogVerbosity))
                                                                    {
                                                                        if (HttpTrafficLogVerbosity.Equals(toCompare.HttpTrafficLogVerbosity))
                                                                        {
                                                                            if (ExternalServicesLogVerbosity.Equals(toCompare.ExternalServicesLogVerbosity))
                                                                            {
                                                                                if (QixPerformanceLogVerbosity.Equals(toCompare.QixPerformanceLogVerbosity))
                                                                                {
                                                                                    if (AuditLogVerbosity.Equals(toCompare.AuditLogVerbosity))
                                                                                    {
                                                                                        if (SessionLogVerbosity.Equals(toCompare.SessionLogVerbosity))
                                                                                        {
                                                                                            if (TrafficLogVerbosity.Equals(toCompare.TrafficLogVerbosity))
                                                                                            {
                                                                                                if (SseLogVerbosity.Equals(toCompare.SseLogVerbosity))
                                                                                                {
                                                                                                    // AllowDataLineage opens the block of performance
                                                                                                    // and resource settings; the order of checks does
                                                                                                    // not change the result, only how early a mismatch
                                                                                                    // stops the chain.
                                                                                                    if (AllowDataLineage.Equals(toCompare.AllowDataLineage))
                                                                                                    {
                                                                                                        if (WorkingSetSizeLoPct.Equals(toCompare.WorkingSetSizeLoPct))
                                                                                                        {
                                                                                                            if (WorkingSetSizeHiPct.Equals(toCompare.WorkingSetSizeHiPct))
                                                                                                            {
                                                                                                                // WorkingSetSizeMode compares as a plain int, so any
                                                                                                                // change of mode number, e.g. 2 to 1, makes the
                                                                                                                // instances unequal.
                                                                                                                if (WorkingSetSizeMode.Equals(toCompare.WorkingSetSizeMode))
                                                                                                                {
                                                                                                                    // double.Equals is the one floating-point
                                                                                                                    // comparison: 0.5 against 0.5 passes, while 0.1 +
                                                                                                                    // 0.2 stored by one side and 0.3 by the other fails
                                                                                                                    // because the doubles differ.
                                                                                                                    if (CpuThrottlePercentage.Equals(toCompare.CpuThrottlePercentage))
                                                                                                                    {
                                                                                                                        if (StandardReload.Equals(toCompare.StandardReload))
                                                                                                                        {
                                                                                                                            // The sixteen core-mask checks run in declared
                                                                                                                            // order, each Persisted value before its live twin.
                                                                                                                            if (MaxCoreMaskPersisted.Equals(toCompare.MaxCoreMaskPersisted))
                                                                                                                            {
                                                                                                                                if (MaxCoreMask.Equals(toCompare.MaxCoreMask))
                                                                                                                                {
                                                                                                                                    if (MaxCoreMaskHiPersisted.Equals(toCompare.MaxCoreMaskHiPersisted))
                                                                                                                                    {
                                                                                                                                        if (MaxCoreMaskHi.Equals(toCompare.MaxCoreMaskHi))
                                                                                                                                        {
                                                                                                                                            if (MaxCoreMaskGrp1Persisted.Equals(toCompare.MaxCoreMaskGrp1Persisted))
                                                                                                                                            {
                                                                                                                                                if (MaxCoreMaskGrp1.Equals(toCompare.MaxCoreMaskGrp1))
                                                                                                                                                {
                                                                                                                                                    if (MaxCoreMaskGrp1HiPersisted.Equals(toCompare.MaxCoreMaskGrp1HiPersisted))
                                                                                                                                                    {
                                                                                                                                                        if (MaxCoreMaskGrp1Hi.Equals(toCompare.MaxCoreMaskGrp1Hi))
                                                                                                                                                        {
                                                                                                                                                            if (MaxCoreMaskGrp2Persisted.Equals(toCompare.MaxCoreMaskGrp2Persisted))
                                                                                                                                                            {
                                                                                                                                                                if (MaxCoreMaskGrp2.Equals(toCompare.MaxCoreMaskGrp2))
                                                                                                                                                                {
                                                                                                                                                                    if (MaxCoreMaskGrp2HiPersisted.Equals(toCompare.MaxCoreMaskGrp2HiPersisted))
                                                                                                                                                                    {
                                                                                                                                                                        if (MaxCoreMaskGrp2Hi.Equals(toCompare.MaxCoreMaskGrp2Hi))
                                                                                                                                                                        {
                                                                                                                                                                            if (MaxCoreMaskGrp3Persisted.Equals(toCompare.MaxCoreMaskGrp3Persisted))
                                                                                                                                                                            {
                                                                                                                                                                                if (MaxCoreMaskGrp3.Equals(toCompare.MaxCoreMaskGrp3))
                                                                                                                                                                                {
                                                                                                                                                                                    if (MaxCoreMaskGrp3HiPersisted.Equals(toCompare.MaxCoreMaskGrp3HiPersisted))
                                                                                                                                                                                    {
                                                                                                                                                                                        if (MaxCoreMaskGrp3Hi.Equals(toCompare.MaxCoreMaskGrp3Hi))
                                                                                                                                                                                        {
                                                                                                                                                                                            // Time limits compare as plain ints, so -1 and 0 are
                                                                                                                                                                                            // different values.
                                                                                                                                                                                            if (ObjectTimeLimitSec.Equals(toCompare.ObjectTimeLimitSec))
                                                                                                                                                                                            {
                                                                                                                                                                                                if (ExportTimeLimitSec.Equals(toCompare.ExportTimeLimitSec))
                                                                                                                                                                                                {
                                                                                                                                                                                                    if (ReloadTimeLimitSec.Equals(toCompare.ReloadTimeLimitSec))
                                                                                                                                                                                                    {
                                                                                                                                                                                                        if (CreateSearchIndexOnReloadEnabled.Equals(toCompare.CreateSearchIndexOnReloadEnabled))
                                                                                                                                                                                                        {
                                                                                                                                                                                                            // The memory limits compare as longs, so
                                                                                                                                                                                                            // 3,000,000,000 against 3,000,000,000 passes where
                                                                                                                                                                                                            // an int could not hold the value.
                                                                                                                                                                                                            if (HyperCubeMemoryLimit.Equals(toCompare.HyperCubeMemoryLimit))
                                                                                                                                                                                                            {
                                                                                                                                                                                                                if (ExportMemoryLimit.Equals(toCompare.ExportMemoryLimit))
                                                                                                                                                                                                                {
                                                                                                                                                                                                                    if (ReloadMemoryLimit.Equals(toCompare.ReloadMemoryLimit))
                                                                                                                                                                                                                    {
                                                                                                                                                                                                                        // The last compared setting; only when it also
                                                                                                                                                                                                                        // matches does control reach return true.
                                                                                                                                                                                                                        if (QrsHttpNotificationPort.Equals(toCompare.QrsHttpNotificationPort))
                                                                                                                                                                                                                        {
                                                                                                                                                                                                                            return true;
                                                                                                                                                                                                                        }
                                                                                                                                                                                                                    }
                                                                                                                                                                                                                }
                                                                                                                                                                                                            }
                                                                                                                                                                                                        }
                                                                                                                                                                                                    }
                                                                                                                                                                                                }
                                                                                                                                                                                            }
                                                                                                                                                                                        }
                                                                                                                                                                                    }
                                                                                                                                                                                }
                                                                                                                                                                            }
                                                                                                                                                                        }
                                                                                                                                                                    }
                                                                                                                                                                }
                                                                                                                                                            }
                                                                                                                                                        }
                                                                                                                                                    }
                                                                                                                                                }
                                                                                                                                            }
                                                                                                                                        }
                                                                                                                                    }
                                                                                                                                }
                                                                                                                            }
                                                                                                                        }
                                                                                                                    }
                                                                                                                }
                                                                                                            }
                                                                                                        }
                                                                                                    }
                                                                                                }
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached after the first failed check, or at once when the cast produced null.
            return false;
        }

        /// <summary>
        /// Starts from the base hash and XORs in one term per setting that Equals compares, each
        /// the setting's own hash multiplied by 397, so instances Equals calls equal hash alike
        /// provided the base pair is consistent; keep this list and the Equals chain in step.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = base.GetHashCode();
            // bool hashes to 1 for true and 0 for false, so the default true adds 1 × 397 = 397.
            hashCode ^= OverlayDocuments.GetHashCode() * 397;
            // int hashes to itself: the default 30 adds 30 × 397 = 11,910. The product wraps in
            // the default unchecked context, e.g. 10,000,000 × 397 = 3,970,000,000 exceeds int
            // range and wraps to -324,967,296 rather than throwing.
            hashCode ^= AutosaveInterval.GetHashCode() * 397;
            hashCode ^= DocumentTimeout.GetHashCode() * 397;
            // A null directory contributes 0, matching Equals treating two nulls as equal; string
            // hashes may differ between processes, so this value should not be stored.
            hashCode ^= (TableFilesDirectory != null ? TableFilesDirectory.GetHashCode() : 0) * 397;
            hashCode ^= (DocumentDirectory != null ? DocumentDirectory.GetHashCode() : 0) * 397;
            hashCode ^= GenericUndoBufferMaxSize.GetHashCode() * 397;
            hashCode ^= QvLogEnabled.GetHashCode() * 397;
            hashCode ^= GlobalLogMinuteInterval.GetHashCode() * 397;
            // Each enum contributes its own hash times 397; because every term shares the
            // multiplier and XOR is order-free, swapping two settings' values leaves the hash
            // unchanged even though Equals then fails.
            hashCode ^= AuditActivityLogVerbosity.GetHashCode() * 397;
            hashCode ^= AuditSecurityLogVerbosity.GetHashCode() * 397;
            hashCode ^= ServiceLogVerbosity.GetHashCode() * 397;
            hashCode ^= SystemLogVerbosity.GetHashCode() * 397;
            hashCode ^= PerformanceLogVerbosity.GetHashCode() * 397;
            hashCode ^= HttpTrafficLogVerbosity.GetHashCode() * 397;
            hashCode ^= ExternalServicesLogVerbosity.GetHashCode() * 397;
            hashCode ^= QixPerformanceLogVerbosity.GetHashCode() * 397;
            hashCode ^= AuditLogVerbosity.GetHashCode() * 397;
            hashCode ^= SessionLogVerbosity.GetHashCode() * 397;
            hashCode ^= TrafficLogVerbosity.GetHashCode() * 397;
            hashCode ^= SseLogVerbosity.GetHashCode() * 397;
            hashCode ^= AllowDataLineage.GetHashCode() * 397;
            hashCode ^= WorkingSetSizeLoPct.GetHashCode() * 397;
            hashCode ^= WorkingSetSizeHiPct.GetHashCode() * 397;
            hashCode ^= WorkingSetSizeMode.GetHashCode() * 397;
            // The default 0.0 hashes to 0 and so adds nothing.
            hashCode ^= CpuThrottlePercentage.GetHashCode() * 397;
            hashCode ^= StandardReload.GetHashCode() * 397;
            // Equal values in two fields cancel: MaxCoreMaskPersisted and MaxCoreMask at -1 each
            // add -397, and the pair XORs back to what the hash was before.
            hashCode ^= MaxCoreMaskPersisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMask.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskHiPersisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskHi.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp1Persisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp1.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp1HiPersisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp1Hi.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp2Persisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp2.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp2HiPersisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp2Hi.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp3Persisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp3.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp3HiPersisted.GetHashCode() * 397;
            hashCode ^= MaxCoreMaskGrp3Hi.GetHashCode() * 397;
            // ExportTimeLimitSec and ReloadTimeLimitSec both default to -1 and cancel the same
            // way, while ObjectTimeLimitSec 60 adds 23,820.
            hashCode ^= ObjectTimeLimitSec.GetHashCode() * 397;
            hashCode ^= ExportTimeLimitSec.GetHashCode() * 397;
            hashCode ^= ReloadTimeLimitSec.GetHashCode() * 397;
            hashCode ^= CreateSearchIndexOnReloadEnabled.GetHashCode() * 397;
            // The long limits hash through long.GetHashCode, which folds both 32-bit halves into
            // the int result before the multiply.
            hashCode ^= HyperCubeMemoryLimit.GetHashCode() * 397;
            hashCode ^= ExportMemoryLimit.GetHashCode() * 397;
            hashCode ^= ReloadMemoryLimit.GetHashCode() * 397;
            // The default port 4748 adds 4748 × 397 = 1,884,956.
            hashCode ^= QrsHttpNotificationPort.GetHashCode() * 397;
            return hashCode;
        }
    }
}
