/*
 * Two-way event channel between the installer and its UI: each Raise method fires the event with
 * the matching name to whoever has subscribed. The five UI events carry no data, while
 * prerequisite results and the finish outcome travel in their own event argument types.
 */
using System;
using System.Collections.Generic;
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Utility.Messaging
{
    /// <summary>The messages between the installer and its UI.</summary>
    public interface IMessageManager
    {
        // From the UI
        event EventHandler UiInstallReceived;
        event EventHandler UiApplyReceived;
        event EventHandler UiCancelledReceived;
        event EventHandler UiFinishedReceived;
        event EventHandler NavigateToWelcomeViewReceived;

        // To the UI
        event EventHandler<PrerequisitesEventArgs> UpdatePrerequisitesReceived;
        event EventHandler<InstallationFinishedEventArgs> InstallationFinishedReceived;

        void RaiseUiInstall();
        void RaiseUiApply();
        void RaiseUiCancelled();
        void RaiseUiFinished();
        void RaiseNavigateToWelcomeView();
        void RaiseUpdatePrerequisites(List<ValidationMessageEntity> messageEntities);
        /// <summary>
        /// Each argument is copied one to one into the matching property of
        /// InstallationFinishedEventArgs.
        /// </summary>
        void RaiseInstallationFinished(bool isInstall, string displayName, string productName, bool success, string errorMessage, bool warning);
    }
}
