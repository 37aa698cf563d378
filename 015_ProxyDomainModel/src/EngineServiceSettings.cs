/*
 * Holds the engine service configuration as a data contract. Each property carries a serialized
 * member name, and the constructor gives every setting a starting value. Equals and GetHashCode
 * compare and hash the settings by value. Equals first requires the other object to cast to this
 * type and the inherited comparison to pass, then checks the settings one at a time. GetHashCode
 * starts from the inherited hash and XORs in the same settings in the same order. A new setting
 * belongs in both methods: hashing a field that Equals ignores would let two equal objects hash
 * differently.
 */
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using System;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Engine service settings object.
    /// </summary>
    [DataContract]
    public class EngineServiceSettings : AbstractRepositoryObject, IProxyModelObject
    {
        #region Fields

        /// <summary>
        /// Engine settings table identifier.
        /// </summary>
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        /// <summary>
        /// Creation date.
        /// </summary>
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        /// <summary>
        /// Last modified date.
        /// </summary>
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Modified by.
        /// </summary>
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }

        /// <summary>
        /// Listener ports.
        /// </summary>
        [DataMember(Name = "listenerPorts")]
        public int[] ListenerPorts { get; set; }

        /// <summary>
        /// Overlay documents.
        /// </summary>
        [DataMember(Name = "overlayDocuments")]
        public bool OverlayDocuments { get; set; }

        /// <summary>
        /// Automatic save interval.
        /// </summary>
        [DataMember(Name = "autosaveInterval")]
        public int AutosaveInterval { get; set; }

        /// <summary>
        /// Document timeout.
        /// </summary>
        [DataMember(Name = "documentTimeout")]
        public int DocumentTimeout { get; set; }

        /// <summary>
        /// Table files directory.
        /// </summary>
        [DataMember(Name = "tableFilesDirectory")]
        public string TableFilesDirectory { get; set; }

        /// <summary>
        /// Documents directory.
        /// </summary>
        [DataMember(Name = "documentDirectory")]
        public string DocumentDirectory { get; set; }

        /// <summary>
        /// Undo buffer size.
        /// </summary>
        [DataMember(Name = "genericUndoBufferMaxSize")]
        public int GenericUndoBufferMaxSize { get; set; }

        /// <summary>
        /// Enable QV log file.
        /// </summary>
        [DataMember(Name = "qvLogEnabled")]
        public bool QvLogEnabled { get; set; }

        /// <summary>
        /// Global log interval in minutes.
        /// </summary>
        [DataMember(Name = "globalLogMinuteInterval")]
        public int GlobalLogMinuteInterval { get; set; }

        /// <summary>
        /// Audit activity log verbosity.
        /// </summary>
        [DataMember(Name = "auditActivityLogVerbosity")]
        public LogVerbosityAuditActivityEnum AuditActivityLogVerbosity { get; set; }

        /// <summary>
        /// Audit security log verbosity.
        /// </summary>
        [DataMember(Name = "auditSecurityLogVerbosity")]
        public LogVerbosityAuditActivityEnum AuditSecurityLogVerbosity { get; set; }

        /// <summary>
        /// Service log verbosity.
        /// </summary>
        [DataMember(Name = "serviceLogVerbosity")]
        public LogVerbosityServiceEnum ServiceLogVerbosity { get; set; }

        /// <summary>
        /// System log verbosity.
        /// </summary>
        [DataMember(Name = "systemLogVerbosity")]
        public LogVerbosityServiceEnum SystemLogVerbosity { get; set; }

        /// <summary>
        /// Performance log verbosity.
        /// </summary>
        [DataMember(Name = "performanceLogVerbosity")]
        public LogVerbosityServiceEnum PerformanceLogVerbosity { get; set; }

        /// <summary>
        /// Http traffic log verbosity.
        /// </summary>
        [DataMember(Name = "httpTrafficLogVerbosity")]
        public LogVerbosityServiceEnum HttpTrafficLogVerbosity { get; set; }

        /// <summary>
        /// External services log verbosity.
        /// </summary>
        [DataMember(Name = "externalServicesLogVerbosity")]
        public LogVerbosityServiceEnum ExternalServicesLogVerbosity { get; set; }

        /// <summary>
        /// QIX performance log verbosity.
        /// </summary>
        [DataMember(Name = "qixPerformanceLogVerbosity")]
        public LogVerbosityServiceEnum QixPerformanceLogVerbosity { get; set; }

        /// <summary>
        /// Audit log verbosity.
        /// </summary>
        [DataMember(Name = "auditLogVerbosity")]
        public LogVerbosityServiceEnum AuditLogVerbosity { get; set; }

        /// <summary>
        /// Session log verbosity.
        /// </summary>
        [DataMember(Name = "sessionLogVerbosity")]
        public LogVerbosityServiceEnum SessionLogVerbosity { get; set; }

        /// <summary>
        /// Traffic log verbosity.
        /// </summary>
        [DataMember(Name = "trafficLogVerbosity")]
        public LogVerbosityServiceEnum TrafficLogVerbosity { get; set; }

        /// <summary>
        /// SSE log verbosity.
        /// </summary>
        [DataMember(Name = "sseLogVerbosity")]
        public LogVerbosityServiceEnum SseLogVerbosity { get; set; }

        /// <summary>
        /// Indicates whether data lineage is allowed.
        /// </summary>
        [DataMember(Name = "allowDataLineage")]
        public bool AllowDataLineage { get; set; }

        /// <summary>
        /// Low working set watermark in percent.
        /// </summary>
        [DataMember(Name = "workingSetSizeLoPct")]
        public int WorkingSetSizeLoPct { get; set; }

        /// <summary>
        /// High working set watermark in percent.
        /// </summary>
        [DataMember(Name = "workingSetSizeHiPct")]
        public int WorkingSetSizeHiPct { get; set; }

        /// <summary>
        /// Working set size mode.
        /// </summary>
        [DataMember(Name = "workingSetSizeMode")]
        public int WorkingSetSizeMode { get; set; }

        /// <summary>
        /// CPU throttle percentage.
        /// </summary>
        [DataMember(Name = "cpuThrottlePercentage")]
        public double CpuThrottlePercentage { get; set; }

        /// <summary>
        /// Standard reload.
        /// </summary>
        [DataMember(Name = "standardReload")]
        public bool StandardReload { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskPersisted")]
        public int MaxCoreMaskPersisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMask")]
        public int MaxCoreMask { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskHiPersisted")]
        public int MaxCoreMaskHiPersisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskHi")]
        public int MaxCoreMaskHi { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp1Persisted")]
        public int MaxCoreMaskGrp1Persisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp1")]
        public int MaxCoreMaskGrp1 { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp1HiPersisted")]
        public int MaxCoreMaskGrp1HiPersisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp1Hi")]
        public int MaxCoreMaskGrp1Hi { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp2Persisted")]
        public int MaxCoreMaskGrp2Persisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp2")]
        public int MaxCoreMaskGrp2 { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp2HiPersisted")]
        public int MaxCoreMaskGrp2HiPersisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp2Hi")]
        public int MaxCoreMaskGrp2Hi { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp3Persisted")]
        public int MaxCoreMaskGrp3Persisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp3")]
        public int MaxCoreMaskGrp3 { get; set; }

        /// <summary>
        /// Persisted bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp3HiPersisted")]
        public int MaxCoreMaskGrp3HiPersisted { get; set; }

        /// <summary>
        /// Bit mask of cores that can be used.
        /// </summary>
        [DataMember(Name = "maxCoreMaskGrp3Hi")]
        public int MaxCoreMaskGrp3Hi { get; set; }

        /// <summary>
        /// Time limit for objects.
        /// </summary>
        [DataMember(Name = "objectTimeLimitSec")]
        public int ObjectTimeLimitSec { get; set; }

        /// <summary>
        /// Time limit for overall export.
        /// </summary>
        [DataMember(Name = "exportTimeLimitSec")]
        public int ExportTimeLimitSec { get; set; }

        /// <summary>
        /// Time limit for overall reload.
        /// </summary>
        [DataMember(Name = "reloadTimeLimitSec")]
        public int ReloadTimeLimitSec { get; set; }

        /// <summary>
        /// Build search index on reload.
        /// </summary>
        [DataMember(Name = "createSearchIndexOnReloadEnabled")]
        public bool CreateSearchIndexOnReloadEnabled { get; set; }

        /// <summary>
        /// Hyper cube memory limit.
        /// </summary>
        [DataMember(Name = "hyperCubeMemoryLimit")]
        public long HyperCubeMemoryLimit { get; set; }

        /// <summary>
        /// Memory limit for overall export.
        /// </summary>
        [DataMember(Name = "exportMemoryLimit")]
        public long ExportMemoryLimit { get; set; }

        /// <summary>
        /// Memory limit for overall reload.
        /// </summary>
        [DataMember(Name = "reloadMemoryLimit")]
        public long ReloadMemoryLimit { get; set; }

        /// <summary>
        /// QRS HTTP notification port.
        /// </summary>
        [DataMember(Name = "qrsHttpNotificationPort")]
        public int QrsHttpNotificationPort { get; set; }

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Creates new instance of the <see cref="EngineServiceSettings"/> class.
        /// </summary>
        public EngineServiceSettings()
        {
            // The parameterless Guid constructor does not generate an identifier. It yields
            // Guid.Empty, so every freshly constructed instance starts with the same ID until one
            // is assigned.
            ID = new Guid();

            // Both dates take the same DateTimeUtilities.SQLMinValue, so a new instance reports
            // identical created and modified dates.
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            // An empty string rather than null, so code reading the name can call string members
            // on it without a null check.
            ModifiedByUserName = string.Empty;
            // Each constructor call builds its own one-element array. Changing an element in one
            // instance's ListenerPorts does not touch another instance's array.
            ListenerPorts = new int[] { 4747 };
            OverlayDocuments = true;
            AutosaveInterval = 30;
            // The value is a plain int with no unit stated in the code; only the name ties it to
            // document timeouts.
            DocumentTimeout = 28800;
            // Starts as an empty string, not null. Equals treats the two as different:
            // ReferenceEquals("", null) is false, and the null guard stops the second test. A
            // default instance therefore does not equal one whose TableFilesDirectory is null.
            TableFilesDirectory = string.Empty;
            // A verbatim string, so the backslashes are literal path separators. The trailing
            // separator is part of the value, and Equals compares it character by character, so
            // the same path without it would not match.
            DocumentDirectory = @"C:\ProgramData\Garvovex\Sense\Apps\";
            // Undo buffer size starts at 100; nothing in this class bounds the value a caller may
            // set later.
            GenericUndoBufferMaxSize = 100;
            QvLogEnabled = true;
            // Per its name the interval is in minutes, so 5 here means a five-minute global log
            // interval.
            GlobalLogMinuteInterval = 5;
            // The two audit settings use LogVerbosityAuditActivityEnum, while every other
            // verbosity below uses LogVerbosityServiceEnum. The two enum types are not
            // interchangeable when assigning.
            AuditActivityLogVerbosity = LogVerbosityAuditActivityEnum.Basic;
            AuditSecurityLogVerbosity = LogVerbosityAuditActivityEnum.Basic;
            ServiceLogVerbosity = LogVerbosityServiceEnum.Info;
            SystemLogVerbosity = LogVerbosityServiceEnum.Info;
            PerformanceLogVerbosity = LogVerbosityServiceEnum.Info;
            // Of the service verbosities, HttpTraffic, ExternalServices, QixPerformance, Audit and
            // Traffic start at Off, and Service, System, Performance, Session and Sse start at
            // Info.
            HttpTrafficLogVerbosity = LogVerbosityServiceEnum.Off;
            ExternalServicesLogVerbosity = LogVerbosityServiceEnum.Off;
            QixPerformanceLogVerbosity = LogVerbosityServiceEnum.Off;
            AuditLogVerbosity = LogVerbosityServiceEnum.Off;
            SessionLogVerbosity = LogVerbosityServiceEnum.Info;
            TrafficLogVerbosity = LogVerbosityServiceEnum.Off;
            SseLogVerbosity = LogVerbosityServiceEnum.Info;
            AllowDataLineage = true;
            // The watermarks are percentages. The defaults keep the low one (70) below the high
            // one (90), but no setter here checks that order.
            WorkingSetSizeLoPct = 70;
            WorkingSetSizeHiPct = 90;
            // The mode is a bare int with no enum, so any integer is accepted; 2 is the starting
            // value.
            WorkingSetSizeMode = 2;
            // A double rather than an int, so Equals and GetHashCode below go through double's own
            // Equals and hash.
            CpuThrottlePercentage = 0;
            StandardReload = true;
            // Every core mask starts at -1, which in two's complement is 0xFFFFFFFF. Each 32-bit
            // mask therefore starts with all of its bits set. The persisted and non-persisted
            // variants, and the Hi and group 1 to 3 variants, are separate fields that can diverge
            // once set.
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
            // Per the names these limits are in seconds. The object limit starts at a positive 60,
            // while the export and reload limits start at -1.
            ObjectTimeLimitSec = 60;
            ExportTimeLimitSec = -1;
            ReloadTimeLimitSec = -1;
            CreateSearchIndexOnReloadEnabled = true;
            // The hypercube limit starts at 0, while the export and reload memory limits start at
            // -1. All three are long, so they hold values beyond the int range.
            HyperCubeMemoryLimit = 0;
            ExportMemoryLimit = -1;
            ReloadMemoryLimit = -1;
            // The notification port is stored as a plain int; nothing here checks it against the
            // ports in ListenerPorts.
            QrsHttpNotificationPort = 4748;
        }

        #endregion Constructors

        #region Methods

        #region Public methods
        //////////////////////////////////////////////////////////////////////////////////
        // Public methods
        //////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// See base class.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The as cast yields null both for a null argument and for an object of an unrelated
            // type. An instance of a class derived from this one passes the cast and is compared
            // field by field.
            var engineServiceSettings = obj as EngineServiceSettings;
            // The && short-circuits, so base.Equals runs only after the cast has succeeded. If the
            // inherited comparison fails, no setting is examined and control drops to return
            // false.
            if (engineServiceSettings != null && base.Equals(engineServiceSettings))
            {
                // Each nested test continues only when its setting matches. The first mismatch
                // skips every inner block and ends at the final return false, so later settings
                // are not examined after a difference.
                if (this.OverlayDocuments.Equals(engineServiceSettings.OverlayDocuments))
                {
                    if (this.AutosaveInterval.Equals(engineServiceSettings.AutosaveInterval))
                    {
                        if (this.DocumentTimeout.Equals(engineServiceSettings.DocumentTimeout))
                        {
                            // The string comparison covers three cases. ReferenceEquals is true
                            // when both sides are null or are the same instance. Otherwise this
                            // side must be non-null and string.Equals must match ordinally and
                            // case-sensitively. Examples: null vs null is true; "" vs null is
                            // false; null vs "x" is false, because the guard stops before any
                            // call; "D" vs "d" is false.
                            if (ReferenceEquals(this.TableFilesDirectory,
                                engineServiceSettings.TableFilesDirectory) ||
                                (this.TableFilesDirectory != null && this.TableFilesDirectory.Equals(
                                    engineServiceSettings.TableFilesDirectory)))
                            {
                                // Same pattern as the table files directory. Paths are compared as
                                // exact strings, so "C:\A\" and "C:\A" or "c:\a\" count as
                                // different directories.
                                if (ReferenceEquals(this.DocumentDirectory, engineServiceSettings.DocumentDirectory) ||
                                    (this.DocumentDirectory != null && this.DocumentDirectory.Equals(
                                        engineServiceSettings.DocumentDirectory)))
                                {
                                    if (this.GenericUndoBufferMaxSize.Equals(
                                        engineServiceSettings.GenericUndoBufferMaxSize))
                                    {
                                        if (this.QvLogEnabled.Equals(engineServiceSettings.QvLogEnabled))
                                        {
                                            if (this.GlobalLogMinuteInterval.Equals(
                                                engineServiceSettings.GlobalLogMinuteInterval))
                                            {
                                                // Enum Equals compares the underlying numeric
                                                // values, so two verbosities match only when they
                                                // hold the same member.
                                                if (this.AuditActivityLogVerbosity.Equals(engineServiceSettings.AuditActivityLogVerbosity))
                                                {
                                                    if (this.AuditSecurityLogVerbosity.Equals(engineServiceSettings.AuditSecurityLogVerbosity))
                                                    {
                                                        if (this.ServiceLogVerbosity.Equals(engineServiceSettings.ServiceLogVerbosity))
                                                        {
                                                            if (this.SystemLogVerbosity.Equals(engineServiceSettings.SystemLogVerbosity))
                                                            {
                                                                if (this.PerformanceLogVerbosity.Equals(engineServiceSettings.PerformanceLogVerbosity))
                                                                {
                                                                    if (this.HttpTrafficLogVerbosity.Equals(engineServiceSettings.HttpTrafficLogVerbosity))
                                                                    {
                                                                        if (this.ExternalServicesLogVerbosity.Equals(engineServiceSettings.ExternalServicesLogVerbosity))
                                                                        {
                                                                            if (this.QixPerformanceLogVerbosity.Equals(engineServiceSettings.QixPerformanceLogVerbosity))
                                                                            {
                                                                                if (this.AuditLogVerbosity.Equals(engineServiceSettings.AuditLogVerbosity))
                                                                                {
                                                                                    if (this.SessionLogVerbosity.Equals(engineServiceSettings.SessionLogVerbosity))
                                                                                    {
                                                                                        if (this.TrafficLogVerbosity.Equals(engineServiceSettings.TrafficLogVerbosity))
                                                                                        {
                                                                                            if (this.SseLogVerbosity.Equals(engineServiceSettings.SseLogVerbosity))
                                                                                            {
                                                                                                if (this.AllowDataLineage.Equals(engineServiceSettings.AllowDataLineage))
                                                                                                {
                                                                                                    if (this.WorkingSetSizeLoPct.Equals(engineServiceSettings.WorkingSetSizeLoPct))
                                                                                                    {
                                                                                                        if (this.WorkingSetSizeHiPct.Equals(engineServiceSettings.WorkingSetSizeHiPct))
                                                                                                        {
                                                                                                            if (this.WorkingSetSizeMode.Equals(engineServiceSettings.WorkingSetSizeMode))
                                                                                                            {
                                                                                                                // double.Equals differs from the == operator for
                                                                                                                // NaN: NaN.Equals(NaN) is true, so two instances
                                                                                                                // that both hold NaN here still compare equal.
                                                                                                                if (this.CpuThrottlePercentage.Equals(engineServiceSettings.CpuThrottlePercentage))
                                                                                                                {
                                                                                                                    if (this.StandardReload.Equals(engineServiceSettings.StandardReload))
                                                                                                                    {
                                                                                                                        // The sixteen core mask fields are compared one by
                                                                                                                        // one, each persisted value separately from its
                                                                                                                        // non-persisted partner. Instances that differ in a
                                                                                                                        // single bit of any mask are not equal.
                                                                                                                        if (this.MaxCoreMaskPersisted.Equals(engineServiceSettings.MaxCoreMaskPersisted))
                                                                                                                        {
                                                                                                                            if (this.MaxCoreMask.Equals(engineServiceSettings.MaxCoreMask))
                                                                                                                            {
                                                                                                                                if (this.MaxCoreMaskHiPersisted.Equals(engineServiceSettings.MaxCoreMaskHiPersisted))
                                                                                                                                {
                                                                                                                                    if (this.MaxCoreMaskHi.Equals(engineServiceSettings.MaxCoreMaskHi))
                                                                                                                                    {
                                                                                                                                        if (this.MaxCoreMaskGrp1Persisted.Equals(engineServiceSettings.MaxCoreMaskGrp1Persisted))
                                                                                                                                        {
                                                                                                                                            if (this.MaxCoreMaskGrp1.Equals(engineServiceSettings.MaxCoreMaskGrp1))
                                                                                                                                            {
                                                                                                                                                if (this.MaxCoreMaskGrp1HiPersisted.Equals(engineServiceSettings.MaxCoreMaskGrp1HiPersisted))
                                                                                                                                                {
                                                                                                                                                    if (this.MaxCoreMaskGrp1Hi.Equals(engineServiceSettings.MaxCoreMaskGrp1Hi))
                                                                                                                                                    {
                                                                                                                                                        if (this.MaxCoreMaskGrp2Persisted.Equals(engineServiceSettings.MaxCoreMaskGrp2Persisted))
                                                                                                                                                        {
                                                                                                                                                            if (this.MaxCoreMaskGrp2.Equals(engineServiceSettings.MaxCoreMaskGrp2))
                                                                                                                                                            {
                                                                                                                                                                if (this.MaxCoreMaskGrp2HiPersisted.Equals(engineServiceSettings.MaxCoreMaskGrp2HiPersisted))
                                                                                                                                                                {
                                                                                                                                                                    if (this.MaxCoreMaskGrp2Hi.Equals(engineServiceSettings.MaxCoreMaskGrp2Hi))
                                                                                                                                                                    {
                                                                                                                                                                        if (this.MaxCoreMaskGrp3Persisted.Equals(engineServiceSettings.MaxCoreMaskGrp3Persisted))
                                                                                                                                                                        {
                                                                                                                                                                            if (this.MaxCoreMaskGrp3.Equals(engineServiceSettings.MaxCoreMaskGrp3))
                                                                                                                                                                            {
                                                                                                                                                                                if (this.MaxCoreMaskGrp3HiPersisted.Equals(engineServiceSettings.MaxCoreMaskGrp3HiPersisted))
                                                                                                                                                                                {
                                                                                                                                                                                    if (this.MaxCoreMaskGrp3Hi.Equals(engineServiceSettings.MaxCoreMaskGrp3Hi))
                                                                                                                                                                                    {
                                                                                                                                                                                        // The three time limits are compared as plain ints,
                                                                                                                                                                                        // so -1 matches only -1.
                                                                                                                                                                                        if (this.ObjectTimeLimitSec.Equals(engineServiceSettings.ObjectTimeLimitSec))
                                                                                                                                                                                        {
                                                                                                                                                                                            if (this.ExportTimeLimitSec.Equals(engineServiceSettings.ExportTimeLimitSec))
                                                                                                                                                                                            {
                                                                                                                                                                                                if (this.ReloadTimeLimitSec.Equals(engineServiceSettings.ReloadTimeLimitSec))
                                                                                                                                                                                                {
                                                                                                                                                                                                    if (this.CreateSearchIndexOnReloadEnabled.Equals(engineServiceSettings.CreateSearchIndexOnReloadEnabled))
                                                                                                                                                                                                    {
                                                                                                                                                                                                        // The memory limits are longs compared by value; 0
                                                                                                                                                                                                        // and -1 are different values here.
                                                                                                                                                                                                        if (this.HyperCubeMemoryLimit.Equals(engineServiceSettings.HyperCubeMemoryLimit))
                                                                                                                                                                                                        {
                                                                                                                                                                                                            if (this.ExportMemoryLimit.Equals(engineServiceSettings.ExportMemoryLimit))
                                                                                                                                                                                                            {
                                                                                                                                                                                                                if (this.ReloadMemoryLimit.Equals(engineServiceSettings.ReloadMemoryLimit))
                                                                                                                                                                                                                {
                                                                                                                                                                                                                    // The innermost test returns its own result, so the
                                                                                                                                                                                                                    // port decides the outcome once every earlier
                                                                                                                                                                                                                    // setting has matched.
                                                                                                                                                                                                                    return this.QrsHttpNotificationPort.Equals(engineServiceSettings.QrsHttpNotificationPort);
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

            // Reached when the argument is null or of another type, when the inherited comparison
            // fails, or when any setting before the port differs.
            return false;
        }

        /// <summary>
        /// See base class.
        /// </summary>
        public override int GetHashCode()
        {
            // The multiplications by 397 can exceed the int range; unchecked makes them wrap
            // instead of throwing, even in a build with overflow checking on. For example,
            // int.MaxValue * 397 wraps to a negative number rather than raising OverflowException.
            unchecked
            {
                // The inherited hash seeds the result. Each following line XORs in one setting in
                // the same order Equals tests them. XOR is order-independent, so the position of a
                // new line does not change the result.
                var result = base.GetHashCode();

                // bool hashes to 1 for true and 0 for false. OverlayDocuments = true therefore
                // contributes 1 * 397 = 397, and false contributes 0.
                result = result ^ (OverlayDocuments.GetHashCode() * 397);
                // An int hashes to its own value. The default AutosaveInterval of 30 contributes
                // 30 * 397 = 11910.
                result = result ^ (AutosaveInterval.GetHashCode() * 397);
                // The default 28800 gives 28800 * 397 = 11433600, which still fits in an int
                // without wrapping.
                result = result ^ (DocumentTimeout.GetHashCode() * 397);
                // Calling GetHashCode on a null string would throw, so a null directory
                // contributes 0 instead. Equal strings hash alike, matching the ordinal comparison
                // in Equals.
                result = result ^ ((TableFilesDirectory != null ? TableFilesDirectory.GetHashCode() : 0) * 397);
                result = result ^ ((DocumentDirectory != null ? DocumentDirectory.GetHashCode() : 0) * 397);
                result = result ^ (GenericUndoBufferMaxSize.GetHashCode() * 397);
                result = result ^ (QvLogEnabled.GetHashCode() * 397);
                result = result ^ (GlobalLogMinuteInterval.GetHashCode() * 397);
                // An enum's hash is the hash of its underlying value, so each verbosity
                // contributes its member's numeric value times 397.
                result = result ^ (AuditActivityLogVerbosity.GetHashCode() * 397);
                result = result ^ (AuditSecurityLogVerbosity.GetHashCode() * 397);
                result = result ^ (ServiceLogVerbosity.GetHashCode() * 397);
                result = result ^ (SystemLogVerbosity.GetHashCode() * 397);
                result = result ^ (PerformanceLogVerbosity.GetHashCode() * 397);
                result = result ^ (HttpTrafficLogVerbosity.GetHashCode() * 397);
                result = result ^ (ExternalServicesLogVerbosity.GetHashCode() * 397);
                result = result ^ (QixPerformanceLogVerbosity.GetHashCode() * 397);
                result = result ^ (AuditLogVerbosity.GetHashCode() * 397);
                result = result ^ (SessionLogVerbosity.GetHashCode() * 397);
                result = result ^ (TrafficLogVerbosity.GetHashCode() * 397);
                result = result ^ (SseLogVerbosity.GetHashCode() * 397);
                result = result ^ (AllowDataLineage.GetHashCode() * 397);
                result = result ^ (WorkingSetSizeLoPct.GetHashCode() * 397);
                result = result ^ (WorkingSetSizeHiPct.GetHashCode() * 397);
                result = result ^ (WorkingSetSizeMode.GetHashCode() * 397);
                // The double's own hash is used, so values that double.Equals reports as equal
                // produce the same contribution.
                result = result ^ (CpuThrottlePercentage.GetHashCode() * 397);
                result = result ^ (StandardReload.GetHashCode() * 397);
                // At the default -1 each mask contributes -1 * 397 = -397. The sixteen mask lines
                // XOR -397 into the result sixteen times, an even count, so with all masks at
                // their defaults these lines together leave the result unchanged.
                result = result ^ (MaxCoreMaskPersisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMask.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskHiPersisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskHi.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp1Persisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp1.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp1HiPersisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp1Hi.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp2Persisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp2.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp2HiPersisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp2Hi.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp3Persisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp3.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp3HiPersisted.GetHashCode() * 397);
                result = result ^ (MaxCoreMaskGrp3Hi.GetHashCode() * 397);
                // The object limit's default of 60 contributes 60 * 397 = 23820; the two -1 limits
                // each contribute -397.
                result = result ^ (ObjectTimeLimitSec.GetHashCode() * 397);
                result = result ^ (ExportTimeLimitSec.GetHashCode() * 397);
                result = result ^ (ReloadTimeLimitSec.GetHashCode() * 397);
                result = result ^ (CreateSearchIndexOnReloadEnabled.GetHashCode() * 397);
                // A long hash folds its high and low 32 bits together with XOR. The default 0
                // hashes to 0, and the -1 defaults of the next two lines also hash to 0, since
                // (-1) ^ (-1) = 0. All three memory limits therefore contribute 0 at their
                // defaults.
                result = result ^ (HyperCubeMemoryLimit.GetHashCode() * 397);
                result = result ^ (ExportMemoryLimit.GetHashCode() * 397);
                result = result ^ (ReloadMemoryLimit.GetHashCode() * 397);
                // The last setting mirrors the last test in Equals, keeping the two methods over
                // the same set of fields.
                result = result ^ (QrsHttpNotificationPort.GetHashCode() * 397);
                // The accumulated value is returned as is, wrapped within the int range by the
                // unchecked block.
                return result;
            }
        }

        #endregion
        #endregion Methods
    }
}
