/*
 * Supplies NetSparkleUpdater's update dialogs. The update-available window is built here so the
 * three Hide flags can be applied to it; every other window and message is delegated to the
 * library's stock WPF UIFactory.
 */
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WPF;
using System;
using System.Collections.Generic;

namespace API_Inspector
{
    public class FluentUIFactory : NetSparkleUpdater.Interfaces.IUIFactory
    {
        /// <summary>
        /// One stock factory instance serves all the delegated calls, including Shutdown.
        /// </summary>
        private readonly IUIFactory _defaultFactory = new NetSparkleUpdater.UI.WPF.UIFactory();

        public bool HideReleaseNotes { get; set; }
        public bool HideSkipButton { get; set; }
        public bool HideRemindMeLaterButton { get; set; }
        public string ReleaseNotesHTMLTemplate { get; set; }
        public string AdditionalReleaseNotesHeaderHTML { get; set; }

        /// <summary>
        /// The window receives only the update list, and each Hide flag that is true removes its
        /// part before the window is returned to the updater.
        /// </summary>
        public IUpdateAvailable CreateUpdateAvailableWindow(
            System.Collections.Generic.List<NetSparkleUpdater.AppCastItem> updates,
            ISignatureVerifier signatureVerifier,
            string currentVersion,
            string appCastUrl,
            bool isInitialCheck)
        {
            var window = new UpdateAvailableWindow(updates);

            // apply customization (replacement for IWindowCustomizer)
            if (HideReleaseNotes) window.HideReleaseNotes();
            if (HideSkipButton) window.HideSkipButton();
            if (HideRemindMeLaterButton) window.HideRemindMeLaterButton();

            return window;
        }

        public IDownloadProgress CreateProgressWindow(string downloadTitle, string initialMessage)
        {
            return _defaultFactory.CreateProgressWindow(downloadTitle, initialMessage);
        }

        public ICheckingForUpdates ShowCheckingForUpdates() => _defaultFactory.ShowCheckingForUpdates();
        public void ShowUnknownInstallerFormatMessage(string downloadFileName) => _defaultFactory.ShowUnknownInstallerFormatMessage(downloadFileName);
        public void ShowVersionIsUpToDate() => _defaultFactory.ShowVersionIsUpToDate();
        public void ShowVersionIsSkippedByUserRequest() => _defaultFactory.ShowVersionIsSkippedByUserRequest();
        public void ShowCannotDownloadAppcast(string errorMessage) => _defaultFactory.ShowCannotDownloadAppcast(errorMessage);
        public bool CanShowToastMessages() => _defaultFactory.CanShowToastMessages();
        public void ShowToast(Action clickHandler) => _defaultFactory.ShowToast(clickHandler);
        public void ShowDownloadErrorMessage(string description, string message) => _defaultFactory.ShowDownloadErrorMessage(description, message);
        public void Shutdown() => _defaultFactory.Shutdown();
    }
}
