/*
 * Result codes for log entries, spaced in steps of five, plus a message template for unexpected
 * exceptions.
 */
namespace Scheduler.Monitoring.Logging
{
    public static class LogConstants
    {
        /// <summary>
        /// ServiceLog treats only this code as success and logs it at Info with the message
        /// "Success"; any other code is logged at Error.
        /// </summary>
        public const int OK = 0;
        public const int TASK_NOT_FOUND = 5;
        public const int NO_LICENSE = 10;
        public const int NOT_MASTER = 15;
        public const int FOUND_ACTIVE_SESSION = 20;        
        public const int TASK_DISABLED = 25;
        public const int TASK_EXECUTION_SESSION_EXIST_FOR_APP = 30;        
        public const int APP_NOT_ENABLED = 35;
        public const int NO_SLAVES_FOUND = 40;
        public const int FAILED_TO_CREATE_TASK_EXECUTION_SESSION = 45;
        public const int UNEXPECTED_EXCEPTION_CAUGHT = 50;
        
        public const int UNAUTHORIZED_TASK_STATE_CHANGE = 55;
        public const int TASK_FAILED_COMPLETED_FAIL = 60;
        public const int TASK_FINISHED_UNSUCCESSFUL = 65;
        public const int FAILED_DELETE_TASK_EXECUTION_SESSION = 70;
        public const int APP_NOT_FOUND = 75;
        public const int NO_RETRY = 80;
        public const int SUPPRESS_STATE_CHANGE = 85;
        public const int NO_SESSION_FOUND = 90;
        public const int FAILED_UPDATE_TASK_EXECUTION_SESSION = 95;
        
        /// <summary>
        /// Used with string.Format: {0} takes the location text and {1} takes the exception
        /// message.
        /// </summary>
        public const string UNEXPECTED_EXCEPTION_TEMPLATE = "Unexpected exception in {0}. Exception message: {1}";
    }
}
