/*
 * Implements the installer-UI channel as plain .NET events raised synchronously on the calling
 * thread, so every handler runs before the Raise call returns. The five data-free events go
 * through the shared Raise helper, and the two events with data build their own argument objects.
 * Raising an event that has no subscriber does nothing.
 */
using System;
using System.Collections.Generic;
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Utility.Messaging
{
    public class MessageManager : IMessageManager
    {
        public event EventHandler UiInstallReceived;
        public event EventHandler UiApplyReceived;
        public event EventHandler UiCancelledReceived;
        public event EventHandler UiFinishedReceived;
        public event EventHandler NavigateToWelcomeViewReceived;
        public event EventHandler<PrerequisitesEventArgs> UpdatePrerequisitesReceived;
        public event EventHandler<InstallationFinishedEventArgs> InstallationFinishedReceived;

        public void RaiseUiInstall()
        {
            Raise(UiInstallReceived);
        }

        public void RaiseUiApply()
        {
            Raise(UiApplyReceived);
        }

        public void RaiseUiCancelled()
        {
            Raise(UiCancelledReceived);
        }

        public void RaiseUiFinished()
        {
            Raise(UiFinishedReceived);
        }

        public void RaiseNavigateToWelcomeView()
        {
            Raise(NavigateToWelcomeViewReceived);
        }

        public void RaiseUpdatePrerequisites(List<ValidationMessageEntity> messageEntities)
        {
            // Reading the delegate into a local first means a handler removed on another thread
            // between the check and the call cannot leave a null to invoke.
            var handler = UpdatePrerequisitesReceived;
            if (handler != null)
                handler(this, new PrerequisitesEventArgs(messageEntities));
        }

        public void RaiseInstallationFinished(bool isInstall, string displayName, string productName, bool success, string errorMessage, bool warning)
        {
            var handler = InstallationFinishedReceived;
            if (handler != null)
                handler(this, new InstallationFinishedEventArgs
                {
                    IsInstall = isInstall,
                    DisplayName = displayName,
                    ProductName = productName,
                    Success = success,
                    ErrorMessage = errorMessage,
                    Warning = warning
                });
        }

        /// <summary>
        /// The delegate arrives by value, so the null check and the call see the same snapshot.
        /// </summary>
        private void Raise(EventHandler handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    public class PrerequisitesEventArgs : EventArgs
    {
        public PrerequisitesEventArgs(List<ValidationMessageEntity> messageEntities)
        {
            // The list is kept by reference, not copied, so subscribers see any later changes to
            // it.
            MessageEntities = messageEntities;
        }

        public List<ValidationMessageEntity> MessageEntities { get; private set; }
    }

    /// <summary>
    /// Plain data holder filled by RaiseInstallationFinished; its properties remain settable by
    /// handlers.
    /// </summary>
    public class InstallationFinishedEventArgs : EventArgs
    {
        public bool IsInstall { get; set; }
        public string DisplayName { get; set; }
        public string ProductName { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public bool Warning { get; set; }
    }
}
