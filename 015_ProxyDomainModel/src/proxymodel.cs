using Garvovex.Sense.ExtendedFramework;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Proxy.Domain.Model {
    /// <summary>
    /// Error codes from GetLoadBalancingResult
    /// </summary>
    public enum LoadBalancingResultCode {
        /// <summary>
        /// Ok is 0 so it is also the default of an uninitialised result; the nonzero codes name the
        /// lookup that failed.
        /// </summary>
        Ok = 0,
        AppNotFound = 1,
        ProxyNotFound = 2,
        ProxyPrefixNotFound = 3,
        AppNotEnabled = 4,
        // members the proxy (011) uses
        AppAssigned,
        AppOpened,
        BadRequest,
        LoadBalancingFailed
    }
    /// <summary>
    /// enumerates lock types
    /// </summary>
    public enum LockTypeEnum {
        /// <summary>
        /// A lock used by failover to establish which node is responsable for monitoring/migrating database content
        /// </summary>
        Failover
    }
    /// <summary>
    /// Determines whether the service shall execute under system account (or service user) or as the currect logged on user
    /// </summary>
    public enum LogOnEnum {
        /// <summary>
        /// LOG_ON_SERVICE_USER - system account or any other account specified
        /// </summary>
        LOG_ON_SERVICE_USER,
        /// <summary>
        /// LOG_ON_CURRENT_USER - the Windows user that owns the currently interacting desktop
        /// </summary>
        LOG_ON_CURRENT_USER
    }
    /// <summary>
    /// Log verbosity levels, audit activity
    /// </summary>
    public enum LogVerbosityAuditActivityEnum {
        /// <summary>
        /// Members have implicit values starting at 0 in declared order, so inserting or reordering
        /// a member changes the stored number of every member after it.
        /// </summary>
        Off,
        Fatal,
        Error,
        Warning,
        Basic,
        Extended
    }
    /// <summary>
    /// Log verbosity levels, License and access
    /// </summary>
    public enum LogVerbosityLicenseEnum {
        Info,
        Debug
    }
    /// <summary>
    /// Log verbosity levels, service general
    /// </summary>
    public enum LogVerbosityServiceEnum {
        /// <summary>
        /// Explicit values keep the numeric order Off &lt; Fatal &lt; Error &lt; Warning &lt; Info
        /// &lt; Debug, so a larger value means more verbose output; stored or serialized levels
        /// depend on these numbers.
        /// </summary>
        Off = 0,
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Debug = 5
    }
    /// <summary>
    /// Node purpose
    /// </summary>
    public enum NodePurposeEnum {
        Production,
        Development,
        ProductionAndDevelopment
    }
    /// <summary>
    /// PersistenceMode enum
    /// </summary>
    public enum PersistenceModeEnum {
        LegacyPersistence,
        SingleQvf,
        SplitQvf
    }
    /// <summary>
    /// Context in which autz rule applies
    /// </summary>
    public enum RuleContextEnum {
        BothGarvovexSenseAndQMC,
        GarvovexSenseOnly,
        QMCOnly
    }
    /// <summary>
    /// SameSite attribute for Https cookies
    /// </summary>
    public enum SameSiteAttributeHttpsEnum {
        /// <summary>
        /// NoAttribute and None are distinct: NoAttribute leaves the SameSite attribute off the
        /// cookie, while None is a named attribute value of its own.
        /// </summary>
        NoAttribute,
        None,
        Lax,
        Strict
    }
    /// <summary>
    /// specifies the signing algorithm used for SAML attributes signing for RP-Initiated logout
    /// </summary>
    public enum SamlAttributeSigningAlgorithmEnum {
        SHA1,
        SHA256
    }
    /// <summary>
    /// enumerates service state
    /// </summary>
    public enum ServiceStateEnum {
        /// <summary>
        /// Unknown is last and not 0, so a default-initialised field reads as Initializing rather
        /// than Unknown.
        /// </summary>
        Initializing,              // Server is initializing.
        CertificatesNotInstalled,  // Server wants to contact central node but certificates either don't exist or not correctly installed.
        Running,                   // Server is running and started.
        NoCommunication,           // Scheduler cannot contact central node.
        Disabled,                  // Disabled indicates a service that is disabled (and is as so not going to communicate over network)
        Unknown
    }
    /// <summary>
    /// Enumerates the different kinds of services
    /// </summary>
    public enum ServiceTypeEnum {
        Repository,
        Proxy,
        Scheduler,
        Engine,
        AppMigration,
        Printing
    }
    /// <summary>
    /// StaticContentDataTypeEnum enum
    /// </summary>
    public enum StaticContentDataTypeEnum {
        File,
        Directory,
        Zip,
        ClientRoute
    }
    /// <summary>
    /// Members take implicit values 0, 1, 2 in declared order, so Open is the default.
    /// </summary>
    public enum StaticContentSecurityTypeEnum {
        Open,
        Normal,
        Closed
    }
    /// <summary>
    /// StatusType enum
    /// </summary>
    public enum StatusTypeEnum {
        Migration,
        Import
    }
    /// <summary>
    /// The directions a node (instance) in a sync group can communicate in
    /// </summary>
    public enum SyncDirectionEnum {
        /// <summary>
        /// Only the first member is pinned to 0; RimToCentral and BiDirectional follow as 1 and 2,
        /// so new members must go at the end.
        /// </summary>
        CentralToRim = 0,
        RimToCentral,
        BiDirectional
    }
    /// <summary>
    /// enumerates sync status
    /// </summary>
    public enum SyncStatusEnum {
        /// <summary>
        /// Regular start state
        /// </summary>
        Idle,
        /// <summary>
        /// Reply on 'ExternalFetch' is being streamed
        /// </summary>
        ExternalFetch,
        /// <summary>
        /// Content is being imported into DB
        /// </summary>
        DBStore
    }
    /// <summary>
    /// Type is used for the different Setting controls in UserDirectory Connector UI
   /// </summary>
    public enum UserDirectorySettingTypeEnum {
        /// <summary>
        /// Values are explicit so the setting kind keeps its number even if members are reordered.
        /// </summary>
        String = 0,
        Int = 1,
        Bool = 2,
        LargeString = 3
    }
}
