// Stand-in for the installer's desktop UI assembly (absent, not rebuilt; its sources are compiled into
// the installer exe, since the UI's contract types live there). Each view is text on the console, and
// the user's choices in the install view are read from the environment variable GARVOVEX_INSTALLER_UI
// (comma separated, e.g. "back,apply") or else one per line from stdin: "apply" raises UiApply,
// "cancel" (or the end of stdin) raises UiCancelled, "back" raises NavigateToWelcomeView. Closing a
// view (help, failure, or the install view once the installer reports it finished) raises UiFinished.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.UI.Entities;
using Garvovex.Installer.UI.Enums;
using Garvovex.Installer.Utility.Messaging;

namespace Garvovex.Installer.UI
{
    public class UIMain
    {
        public const string ChoicesVariable = "GARVOVEX_INSTALLER_UI";

        private const string Usage =
            "Usage: <update>.exe [options]\n" +
            "  (no option)      open the update window\n" +
            "  -install         apply the update silently\n" +
            "  -uninstall       remove the update silently\n" +
            "  -unpack FOLDER   write the update's files to FOLDER\n" +
            "  -startservices   start the product's services when done\n" +
            "  -log PATH        log to the file PATH (or into the folder PATH)\n" +
            "  -? , -help       show this help";

        public void LaunchUi(IMessageManager messageManager, InitInstallUiConfiguration configuration)
        {
            switch (configuration.ViewType)
            {
                case ViewTypes.Help:
                    Console.WriteLine(Usage);
                    messageManager.RaiseUiFinished();
                    break;
                case ViewTypes.Failure:
                    Console.WriteLine("[UI] " + configuration.DisplayName + " cannot be " +
                                      (configuration.IsInstall ? "installed: " : "removed: ") + configuration.ErrorMessage);
                    messageManager.RaiseUiFinished();
                    break;
                default:
                    LaunchInstallView(messageManager, configuration);
                    break;
            }
        }

        private static void LaunchInstallView(IMessageManager messageManager, InitInstallUiConfiguration configuration)
        {
            messageManager.UpdatePrerequisitesReceived += (sender, e) => ShowMessages(e.MessageEntities);
            messageManager.InstallationFinishedReceived += (sender, e) =>
            {
                Console.WriteLine("[UI] " + e.DisplayName + (e.Success ? " done." : e.Warning ? " done with a warning: " + e.ErrorMessage : " failed. " + e.ErrorMessage));
                messageManager.RaiseUiFinished();
            };

            Console.WriteLine(configuration.IsInstall
                ? "[UI] " + (configuration.UninstallOlderPatch ? "Replaces the older update and updates " : "Updates ") +
                  configuration.ProductName + " " + configuration.BaselineVersion + " to " + configuration.DisplayName + " " + configuration.Version
                : "[UI] Removes " + configuration.DisplayName + " " + configuration.Version + " from " + configuration.ProductName);
            ShowMessages(configuration.InitialValidationMessageEntities);

            var thread = new Thread(() => ReadChoices(messageManager)) { IsBackground = true };
            thread.Start();
        }

        private static void ReadChoices(IMessageManager messageManager)
        {
            var variable = Environment.GetEnvironmentVariable(ChoicesVariable);
            IEnumerator<string> choices = (string.IsNullOrEmpty(variable) ? ReadLines() : variable.Split(',')).GetEnumerator();

            while (true)
            {
                Console.WriteLine("[UI] apply, back or cancel?");
                var choice = choices.MoveNext() ? choices.Current.Trim().ToLowerInvariant() : "cancel";
                if (choice == "apply")
                {
                    messageManager.RaiseUiApply();
                    return;
                }
                if (choice == "back")
                {
                    messageManager.RaiseNavigateToWelcomeView();
                    continue;
                }
                if (choice == "cancel")
                {
                    messageManager.RaiseUiCancelled();
                    return;
                }
            }
        }

        private static IEnumerable<string> ReadLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                yield return line;
        }

        private static List<ValidationMessageEntity> _shown = new List<ValidationMessageEntity>();

        private static void ShowMessages(List<ValidationMessageEntity> messageEntities)
        {
            var current = messageEntities ?? new List<ValidationMessageEntity>();
            if (current.SequenceEqual(_shown))
                return;
            _shown = current.ToList();
            foreach (var entity in current)
                Console.WriteLine("[UI] ! " + entity.Message);
        }
    }
}
