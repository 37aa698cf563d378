/*
 * Runs one installer session from parsed command line to exit code. Initialize builds the helper
 * objects, subscribes to message-manager events and parses the arguments, so it must come before
 * Run. Run then extracts the manifest and turns the launch operation into an install configuration
 * plus the _hasUi, _isInstall and _isUninstallOldPatch flags. It gathers prerequisite messages,
 * waits for the UI's apply signal when there is a UI, and applies install, uninstall or unpack
 * through Domain.Installer. The outcome is reported through the message manager and returned as 0
 * or -1. Two ManualResetEvents coordinate Run with the UI and with the background prerequisite
 * task, and both threads share _currentMessageEntities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvovex.Installer.Domain;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Interfaces;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Messaging;
using Garvovex.Installer.Utility.Prerequisite;
using Garvovex.Installer.Utility.Registration;
using Garvovex.Installer.Utility.Services;
using Garvovex.Installer.UI;
using Garvovex.Installer.UI.Entities;
using Garvovex.Installer.UI.Enums;
using Garvovex.Installer.Utility.FileSystem;

namespace Garvovex.Installer
{
    public class InstallRunner : IInstallRunner
    {
        /// <summary>
        /// Created unsignalled and set only by SetUiApply, so with a UI Run cannot reach the
        /// installer until the view reports apply.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _uiFinishedResetEvent;
        /// <summary>
        /// Latest prerequisite result. Each evaluation replaces the whole list rather than editing
        /// it, and any non-empty list stops Run before the installer is applied.
        /// </summary>
        private List<ValidationMessageEntity> _currentMessageEntities;
        /// <summary>
        /// Checked before each pass of the background loop. It is set by the welcome-view
        /// navigation message, which also makes Run evaluate the prerequisites once more itself.
        /// </summary>
        private bool _killPrerequisiteLoop;
        /// <summary>
        /// Signalled once the first prerequisite evaluation has finished, so Run never inspects or
        /// shows an unevaluated list.
        /// </summary>
        private System.Threading.ManualResetEvent _hasEvaluatedPrerequisites;
        private CommandlineConfiguration _commandlineConfiguration;
        private InstallConfiguration _installConfiguration;
        /// <summary>
        /// True only for the Ui launch operation; it decides whether views are launched and whether
        /// prerequisites are evaluated in a loop.
        /// </summary>
        private bool _hasUi;
        /// <summary>
        /// Chooses install versus uninstall wording in logs, views and the finished event; the
        /// operation actually applied follows _installConfiguration.InstallOperation.
        /// </summary>
        private bool _isInstall;
        private bool _isUninstallOldPatch;
        private ISystemDependencyManager _systemDependencyManager;
        private IRegistryManager _registryManager;
        private IWindowsInstallerWrapper _windowsInstallerWrapper;

        private IXmlHelper _xmlHelper;
        private IFileOperationManagerFactory _fileOperationManagerFactory;
        private IInstallValidator _installValidator;
        private IManifestExtractor _manifestExtractor;
        private ICommandLineManager _commandLineManager;
        private IServiceManager _serviceManager;
        private IServicesHelper _servicesHelper;
        private IEmbeddedFileHelper _embeddedFileHelper;
        private readonly IMessageManager _messageManager;
        private IPrerequisiteValidator _prerequisiteValidator;
        private IPatchUninstaller _patchUninstaller;
        private IFileSystemManager _fileSystemManager;

        /// <summary>
        /// Only the message manager is taken here; all other collaborators and state are created in
        /// Initialize.
        /// </summary>
        public InstallRunner(IMessageManager messageManager)
        {
            _uiFinishedResetEvent = new System.Threading.ManualResetEvent(false);
            _messageManager = messageManager;
        }

        /// <summary>
        /// Collaborators are wired by hand, and one _registryManager instance is shared by the
        /// validator, Windows Installer wrapper, prerequisite validator and patch uninstaller. Run
        /// depends on everything set here, including _commandlineConfiguration.
        /// </summary>
        public void Initialize(string[] commandLineArguments)
        {
            _systemDependencyManager = new SystemDependencyManager();
            _servicesHelper = new ServicesHelper();
            _serviceManager = new ServiceManager(_servicesHelper);
            _registryManager = new RegistryManager();
            _fileSystemManager  = new FileSystemManager();
            _windowsInstallerWrapper = new WindowsInstallerWrapper(_registryManager);
            _installValidator = new InstallValidator(_windowsInstallerWrapper, _registryManager, _fileSystemManager);
            _xmlHelper = new XmlHelper();
            _embeddedFileHelper = new EmbeddedFileHelper();
            _manifestExtractor = new ManifestExtractor(_xmlHelper, _embeddedFileHelper);
            _fileOperationManagerFactory = new FileOperationManagerFactory();
            _commandLineManager = new CommandLineManager();
            _prerequisiteValidator = new PrerequisiteValidator(_registryManager, _systemDependencyManager);
            _patchUninstaller = new PatchUninstaller(_registryManager);

            // Starts unsignalled, so Run's wait blocks until EvaluatePrerequisites has produced a
            // first result.
            _hasEvaluatedPrerequisites = new System.Threading.ManualResetEvent(false);
            _currentMessageEntities = new List<ValidationMessageEntity>();
            _killPrerequisiteLoop = false;

            _messageManager.UiApplyReceived += SetUiApply;
            // Navigating back to the welcome view ends the background prerequisite loop after its
            // current pass.
            _messageManager.NavigateToWelcomeViewReceived +=
                delegate { _killPrerequisiteLoop = true; };

            // A parse failure is logged and rethrown unchanged, so Initialize ends there, the file
            // logger is never set up, and the exception reaches the caller.
            try
            {
                _commandlineConfiguration = _commandLineManager.HandleCommandLine(commandLineArguments);
            }
            catch
            {
                Logger.AppendToLog("Invalid command line parameters.");
                Logger.AppendToLog("Exiting.");
                throw;
            }
            // A log path is optional. If creating or installing the file logger throws, Initialize
            // still finishes and logs where output goes instead.
            if (!String.IsNullOrEmpty(_commandlineConfiguration.LogPath))
            {
                try
                {
                    Logger.SetLogger(new HybridLogger(_commandlineConfiguration.LogPath));
                }
                catch (Exception e)
                {
                    Logger.AppendToLog("Could not create logfile in " + _commandlineConfiguration.LogPath);
                    Logger.AppendToLog(e.Message);
                    Logger.AppendToLog("The installer will log to " + Logger.GetLogPath());        
                }
            }       

            LogCommandLine(commandLineArguments);
            Logger.AppendToLog("Initialized install runner");
        }

        /// <summary>
        /// Joins the arguments with single spaces after a fixed prefix: arguments "a" and "b" give
        /// "Command line: a b", and an empty array gives just "Command line:".
        /// </summary>
        private void LogCommandLine(string[] commandLineArguments)
        {
            var commandLineLogg = commandLineArguments.Aggregate("Command line:", 
                delegate(string current, string argument) { return current + " " + argument; });

            Logger.AppendToLog(commandLineLogg);
            Logger.AppendToLog(string.Format("Launch operation {0}", _commandlineConfiguration.LaunchOperation));
            Logger.AppendToLog(string.Format("Start services {0}", _commandlineConfiguration.StartServices));
        }

        /// <summary>
        /// Handler for UiApplyReceived that releases the wait Run makes after launching the install
        /// view.
        /// </summary>
        private void SetUiApply(object sender, EventArgs e)
        {
            _uiFinishedResetEvent.Set();
        }

        /// <summary>
        /// Returns 0 for help, success or a warning result. It returns -1 for an invalid
        /// configuration, remaining prerequisite messages or a failed operation.
        /// </summary>
        public int Run()
        {
            // Help needs no manifest. RaiseUiInstall comes first so that Program's exit event is
            // reset and Main waits for the help view to finish.
            if (_commandlineConfiguration.LaunchOperation == CommandLineInstallOperationEnum.Help)
            {
                _messageManager.RaiseUiInstall();
                LaunchHelpView();
                return 0;
            }

            // The manifest is extracted before the configuration is chosen because the validators
            // inspect it.
            var manifest = _manifestExtractor.ExtractManifest();

            SetInstallConfiguration(manifest);

            LogManifestDetails(manifest);

            // This branch returns before any prerequisite evaluation. A failure view is shown only
            // in UI mode; the Incompatible and Unpack branches set _hasUi to false and the Install
            // and Uninstall branches leave it unset, so every non-UI run only logs the message.
            if (!_installConfiguration.IsValid)
            {
                if (_hasUi)
                {
                    _messageManager.RaiseUiInstall();
                    LaunchFailedSummaryView(manifest);
                }
                LogErrorMessage();
                return -1;
            }

            // Validate prerequisites
            EvaluatePrerequisites(manifest);

            // Without a UI the event is already set, so this returns at once. With a UI it waits
            // for the loop's first pass.
            _hasEvaluatedPrerequisites.WaitOne();

            if (_hasUi)
            {
                Logger.AppendToLog("Launching UI");
                // Raising UiInstall resets Program's exit event, so the process stays alive until
                // the UI reports it has finished.
                _messageManager.RaiseUiInstall();
                LaunchInstallView(manifest);

                // A user cancel ends the process from Program's cancel handler with exit code 1,
                // so that path never returns here.
                _uiFinishedResetEvent.WaitOne();

                // The background loop may have been stopped from the welcome view, so the
                // messages are evaluated once more before they are checked.
                if (_killPrerequisiteLoop)
                {
                    _currentMessageEntities = ValidatePrerequisites(manifest);
                }
            }

            // The installer is built before the prerequisite check even though a non-empty message
            // list means it is never used.
            var installer = new Domain.Installer(_serviceManager, _fileOperationManagerFactory,
                                                 _registryManager, _systemDependencyManager, _embeddedFileHelper,
                                                 _windowsInstallerWrapper, _messageManager, _patchUninstaller);

            // Any remaining process or service message aborts the run: the finished event reports
            // failure with an empty error text and no warning.
            if (_currentMessageEntities.Count != 0)
            {
                Logger.AppendToLog("Update failed");
                LogPrerequisiteMessages();
                _messageManager.RaiseInstallationFinished(_isInstall, manifest.DisplayName, manifest.ProductBaseName, false, "", false);
                return -1;
            }

            var installOperation = _isInstall ? CommonStrings.UPDATE_ACTION_TEXT : CommonStrings.UNINSTALL_ACTION_TEXT;
            Logger.AppendToLog("Applying action: " + installOperation);

            var installationResult = ApplyInstallOperation(installer, manifest);

            // A warning result counts as not successful but still ends with exit code 0 and the
            // warning flag set on the finished event.
            if (!installationResult.Success)
            {
                if (installationResult.Warning)
                {
                    Logger.AppendToLog("Warning");
                    Logger.AppendToLog(installationResult.ErrorMessage);
                    _messageManager.RaiseInstallationFinished(_isInstall, manifest.DisplayName, manifest.ProductBaseName, false, installationResult.ErrorMessage, true);
                    return 0;
                }
                Logger.AppendToLog("Update failed");
                Logger.AppendToLog(installationResult.ErrorMessage);
                _messageManager.RaiseInstallationFinished(_isInstall, manifest.DisplayName, manifest.ProductBaseName, false, installationResult.ErrorMessage, false);
                return -1;
            }
            Logger.AppendToLog(_isInstall ? "Update installed successfully" : "Update uninstalled successfully");
            // The reported count is the manifest's number of file actions, not a figure returned
            // by the installer.
            Logger.AppendToLog(string.Format("Update executed successfully. {0} files were updated", manifest.FileActions.Count));
            _messageManager.RaiseInstallationFinished(_isInstall, manifest.DisplayName, manifest.ProductBaseName, true, "", false);
            return 0;
        }

        /// <summary>
        /// An install logs the baseline-to-target version change; an uninstall logs only the
        /// display name.
        /// </summary>
        private void LogManifestDetails(InstallManifest manifest)
        {
            if (_isInstall)
            {
                Logger.AppendToLog("This will update " + manifest.ProductBaseName + " from " + manifest.BaselineDisplayName + " version " + manifest.BaselineVersion + " to " + manifest.DisplayName + " version " + manifest.Version);                
            }
            else
            {
                Logger.AppendToLog("This will remove " + manifest.DisplayName);                
            }
            Logger.AppendToLog(string.Format("Files to be removed/updated: {0}", manifest.FileActions.Count));
        }

        private void LogErrorMessage()
        {
            Logger.AppendToLog("Update failed: " +_installConfiguration.Message);                
        }

        /// <summary>
        /// Each launch operation is tested by its own if, and LaunchOperation holds one value, so
        /// at most one branch sets the configuration. Help never arrives here because Run returns
        /// earlier. In the Ui branch, if the validator returns Uninstall with UninstallOldPatch
        /// set, _isInstall becomes true and _isUninstallOldPatch true. ApplyInstallOperation still
        /// switches on Uninstall, so the flags change only wording and views. Install leaves _hasUi
        /// at its default, and Unpack is accepted without validation.
        /// </summary>
        private void SetInstallConfiguration(InstallManifest manifest)
        {
            //INVALID COMMANDLINE
            if (_commandlineConfiguration.LaunchOperation == CommandLineInstallOperationEnum.Incompatible)
            {
                _installConfiguration = new InstallConfiguration()
                                            {
                                                InstallOperation = InstallOperation.Install,
                                                IsValid = false,
                                                Message = CommonStrings.INVALID_COMMANDLINE_MESSAGE
                                            };
                _hasUi = false;
                _isInstall = true;
            }

            //UI
            if (_commandlineConfiguration.LaunchOperation == CommandLineInstallOperationEnum.Ui)
            {
                _installConfiguration = _installValidator.ValidateUiInstall(manifest);
                _hasUi = true;
                _isInstall = _installConfiguration.InstallOperation == InstallOperation.Install;
                if (_installConfiguration.UninstallOldPatch)
                {
                    _isInstall = true;
                    _isUninstallOldPatch = true;
                }
            }

            //INSTALL
            if (_commandlineConfiguration.LaunchOperation == CommandLineInstallOperationEnum.Install)
            {
                _installConfiguration = _installValidator.ValidateInstall(manifest);
                _isInstall = true;
                if (_installConfiguration.UninstallOldPatch)
                {
                    _isUninstallOldPatch = true;
                }
            }

            //UNINSTALL
            if (_commandlineConfiguration.LaunchOperation == CommandLineInstallOperationEnum.Uninstall)
            {
                _installConfiguration = _installValidator.ValidateUninstall(manifest);
                _isInstall = false;
            }

            //UNPACK
            if (_commandlineConfiguration.LaunchOperation == CommandLineInstallOperationEnum.Unpack)
            {
                _installConfiguration = new InstallConfiguration()
                                            {
                                                InstallOperation = InstallOperation.Unpack,
                                                IsValid = true
                                            };
                _hasUi = false;
            }            
        }

        /// <summary>
        /// Writes each prerequisite message to the log on its own line.
        /// </summary>
        private void LogPrerequisiteMessages()
        {
            _currentMessageEntities.ForEach(x=>
                {
                    Logger.AppendToLog(x.Message);   
                });
        }

        /// <summary>
        /// Run calls this before any prerequisite evaluation, so the initial message list passed
        /// here is still the empty list from Initialize; the configuration's message is the error
        /// shown.
        /// </summary>
        private void LaunchFailedSummaryView(InstallManifest manifest)
        {
            var errorMessage = _installConfiguration.Message;

            var uiMain = new UIMain();

            uiMain.LaunchUi(_messageManager , new InitInstallUiConfiguration()
            {           
                    BaselineVersion = manifest.BaselineVersion,
                    Version = manifest.Version,
                    DisplayName = manifest.DisplayName,
                    ProductName = manifest.ProductBaseName,
                    ErrorMessage = errorMessage,
                    InitialValidationMessageEntities = _currentMessageEntities,
                    IsInstall = _isInstall,
                    UninstallOlderPatch = _isUninstallOldPatch,
                    ViewType = ViewTypes.Failure
                });
        }

        /// <summary>
        /// The help view receives only its view type; no manifest data is needed.
        /// </summary>
        private void LaunchHelpView()
        {
            var uiMain = new UIMain();
            uiMain.LaunchUi(_messageManager, new InitInstallUiConfiguration() { ViewType = ViewTypes.Help });
        }

        /// <summary>
        /// The view starts with the first loop pass's messages; later passes reach it through
        /// RaiseUpdatePrerequisites.
        /// </summary>
        private void LaunchInstallView(InstallManifest manifest)
        {
            var uiMain = new UIMain();
            uiMain.LaunchUi(_messageManager, new InitInstallUiConfiguration()
            {
                IsInstall = _isInstall,
                BaselineVersion = manifest.BaselineVersion,
                Version = manifest.Version,
                DisplayName = manifest.DisplayName,
                InitialValidationMessageEntities = _currentMessageEntities,
                ErrorMessage = string.Empty,
                ProductName = manifest.ProductBaseName,
                UninstallOlderPatch = _isUninstallOldPatch,
                ViewType = ViewTypes.Install
            });
        }

        /// <summary>
        /// Headless runs get one synchronous evaluation followed by the signal. UI runs get a
        /// background loop so the view tracks changes while the user waits.
        /// </summary>
        private void EvaluatePrerequisites(InstallManifest installManifest)
        {
            if (!_hasUi)
            {
                _currentMessageEntities = ValidatePrerequisites(installManifest);
                _hasEvaluatedPrerequisites.Set();
            }
            else
                StartPrerequisiteLoop(installManifest);
        }

        /// <summary>
        /// Each pass replaces the list, publishes it, and sets the event; setting an already
        /// signalled ManualResetEvent has no further effect. The flag is read only before a pass,
        /// so stopping takes effect after the current pass and up to one second's sleep.
        /// </summary>
        private void StartPrerequisiteLoop(InstallManifest installManifest)
        {
            var taskFactory = new TaskFactory();

            // evaluate every second, in case these things change:
            // user changes credentials
            // user stops processes
            // service state changes
            
            taskFactory.StartNew(delegate
            {
                while (!_killPrerequisiteLoop)
                {
                    _currentMessageEntities = ValidatePrerequisites(installManifest);
                    _messageManager.RaiseUpdatePrerequisites(_currentMessageEntities);
                    _hasEvaluatedPrerequisites.Set();

                    System.Threading.Thread.Sleep(1000);
                }
            });
        }

        /// <summary>
        /// Process checks come first and the service checks use the names of the manifest's
        /// services. Union drops entries that ValidationMessageEntity equality considers
        /// duplicates, keeping first occurrences in order.
        /// </summary>
        private List<ValidationMessageEntity> ValidatePrerequisites(InstallManifest installManifest)
        {
            var processEntities = _prerequisiteValidator.DetectRiskyProcesses();
            var serviceEntities = _prerequisiteValidator.DoServiceStateValidation(installManifest.Services.Select(x => x.Name).ToList());

            return processEntities.Union(serviceEntities).ToList();
        }

        /// <summary>
        /// Dispatches on the validated operation, not on _isInstall. StartServices comes from the
        /// command line, and only Install receives the old-patch flag. An unmatched operation
        /// yields a failed result without a warning, which makes Run return -1.
        /// </summary>
        private InstallationResult ApplyInstallOperation(Domain.Installer installer, InstallManifest manifest)
        {
            switch (_installConfiguration.InstallOperation)
            {
                case InstallOperation.Install:
                    return installer.Install(manifest, _hasUi, _commandlineConfiguration.StartServices, _installConfiguration.UninstallOldPatch);
                case InstallOperation.Uninstall:
                    return installer.Uninstall(manifest, _hasUi, _commandlineConfiguration.StartServices);
                case InstallOperation.Unpack:
                    return installer.UnpackPayload(manifest, _commandlineConfiguration.UnpackPath);
                default:
                    Logger.AppendToLog("Installation failed, could not apply install operation. Invalid install configuration");
                    return new InstallationResult
                               {
                                   Success = false
                               };
            }
        }
    }
}
