/*
 * Fixed English texts for the installer's UI, log and exceptions. Texts with {n} placeholders are
 * format strings, so pass them through string.Format with that many arguments, in the order the
 * placeholders are numbered.
 */
namespace Garvovex.Installer.Localization
{
    public static class CommonStrings
    {
        public const string UPDATE_ACTION_TEXT = "Update";
        public const string UNINSTALL_ACTION_TEXT = "Uninstall";
        public const string INVALID_COMMANDLINE_MESSAGE = "Invalid command line. Run the update with -? to see the options.";
        public const string MANIFEST_MISSING_MESSAGE = "This package holds no install manifest.";
        public const string PRODUCT_NOT_INSTALLED_MESSAGE = "{0} is not installed on this machine.";
        /// <summary>
        /// Takes three arguments in the order the sentence reads: product, required version,
        /// installed version.
        /// </summary>
        public const string BASELINE_MISMATCH_MESSAGE = "This update applies to {0} version {1}, but version {2} is installed.";
        public const string INSTALL_FOLDER_MISSING_MESSAGE = "The installation folder {0} does not exist.";
        public const string ALREADY_INSTALLED_MESSAGE = "{0} is already installed.";
        public const string NEWER_UPDATE_INSTALLED_MESSAGE = "A newer update, {0} version {1}, is already installed.";
        public const string UPDATE_NOT_INSTALLED_MESSAGE = "{0} is not installed, there is nothing to remove.";
        /// <summary>
        /// PrerequisiteValidator fills this with the process name and its Id.
        /// </summary>
        public const string RISKY_PROCESS_MESSAGE = "Close {0} (process {1}) before updating.";
        /// <summary>
        /// PrerequisiteValidator formats this text and the next with the service name alone.
        /// </summary>
        public const string SERVICE_NOT_INSTALLED_MESSAGE = "The service {0} is not installed.";
        public const string SERVICE_DISABLED_MESSAGE = "The service {0} is disabled.";
        public const string SERVICE_STOP_FAILED_MESSAGE = "The services {0} could not be stopped: {1}";
        public const string SERVICES_NOT_STARTED_MESSAGE = "The files were updated, but these services could not be started: {0}";
        /// <summary>
        /// {0} takes the error text; the wording says the file changes were already rolled back, so
        /// use it only where that has happened.
        /// </summary>
        public const string FILE_OPERATION_FAILED_MESSAGE = "The files could not be updated, the changes were rolled back: {0}";
        public const string UNINSTALL_FAILED_MESSAGE = "The update could not be removed: {0}";
        public const string UNPACK_FOLDER_MISSING_MESSAGE = "No folder to unpack to was given.";
        public const string UNPACK_FAILED_MESSAGE = "The payload could not be unpacked: {0}";
    }
}
