/*
 * Holds the uppercase object-type names that NotificationManager compares against each uppercased
 * ObjectType and uses as keys for repository subscriptions.
 */
namespace Scheduler.Communication.Notification
{
    public static class NotifierConstants
    {
        public const string SCHEMA_EVENT = "SCHEMAEVENT";
        public const string COMPOSITE_EVENT = "COMPOSITEEVENT";
        public const string COMPOSITE_EVENT_RULE = "COMPOSITEEVENTRULE";
        public const string SCHEDULER_SERVICE = "SCHEDULERSERVICE";
        public const string ENGINE_SERVICE = "ENGINESERVICE";
        /// <summary>
        /// These two trigger the disruption callbacks in HandleNotifications, and a
        /// repository-started info also forces re-registration of every subscription.
        /// </summary>
        public const string REPOSITORY_STARTED = "REPOSITORY_STARTED";
        public const string DATABASE_RECONNECTED = "DATABASE_RECONNECTED";

        public const string RELOAD_TASK = "RELOADTASK";
        public const string EXTERNAL_PROGRAM_TASK = "EXTERNALPROGRAMTASK";
        public const string USER_SYNC_TASK = "USERSYNCTASK";

        public const string SERVER_NODE_CONFIGURATION = "SERVERNODECONFIGURATION";
        public const string SERVICECLUSTER = "SERVICECLUSTER";
        public const string EXECUTION_SESSION = "EXECUTIONSESSION";
        public const string FILE_REFERENCE = "FILEREFERENCE";
        public const string BINARY_DOWNLOAD = "BINARYDOWNLOAD";
    }
}
