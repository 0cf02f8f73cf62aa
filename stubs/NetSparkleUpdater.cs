// Stand-in for NetSparkleUpdater (not served here): SparkleUpdater reads the appcast at its URL
// and shows a newer version through the IUIFactory; installing it is left to the user. Only the
// members the app calls.
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.Enums
{
    public enum SecurityMode { Unsafe, UseIfPossible, Strict, OnlyVerifySoftwareDownloads }

    public enum UpdateAvailableResult { None, InstallUpdate, SkipUpdate, RemindMeLater }
}

namespace NetSparkleUpdater.Events
{
    public class UpdateResponseEventArgs : EventArgs
    {
        public UpdateResponseEventArgs(UpdateAvailableResult result, AppCastItem updateItem)
        {
            Result = result;
            UpdateItem = updateItem;
        }

        public UpdateAvailableResult Result { get; }
        public AppCastItem UpdateItem { get; }
    }

    public delegate void UserRespondedToUpdate(object sender, UpdateResponseEventArgs e);
}

namespace NetSparkleUpdater.Interfaces
{
    public interface ISignatureVerifier
    {
        SecurityMode SecurityMode { get; }
    }

    public interface IUpdateAvailable
    {
        event UserRespondedToUpdate? UserResponded;
        UpdateAvailableResult Result { get; }
        AppCastItem CurrentItem { get; }
        void Show();
        void Close();
        void BringToFront();
        void HideReleaseNotes();
        void HideRemindMeLaterButton();
        void HideSkipButton();
    }

    public interface IDownloadProgress
    {
    }

    public interface ICheckingForUpdates
    {
    }

    public interface IUIFactory
    {
        IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier,
            string currentVersion, string appCastUrl, bool isInitialCheck);
        IDownloadProgress CreateProgressWindow(string downloadTitle, string initialMessage);
        ICheckingForUpdates ShowCheckingForUpdates();
        void ShowUnknownInstallerFormatMessage(string downloadFileName);
        void ShowVersionIsUpToDate();
        void ShowVersionIsSkippedByUserRequest();
        void ShowCannotDownloadAppcast(string errorMessage);
        bool CanShowToastMessages();
        void ShowToast(Action clickHandler);
        void ShowDownloadErrorMessage(string description, string message);
        void Shutdown();
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    /// <summary>
    /// Holds the key; with OnlyVerifySoftwareDownloads the appcast itself is not checked, and this
    /// stand-in downloads no software.
    /// </summary>
    public class Ed25519Checker : ISignatureVerifier
    {
        public Ed25519Checker(SecurityMode mode, string publicKey, string publicKeyFile)
        {
            SecurityMode = mode;
            PublicKey = publicKey;
        }

        public SecurityMode SecurityMode { get; }
        public string PublicKey { get; }
    }
}

namespace NetSparkleUpdater
{
    public class AppCastItem
    {
        public string Title { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string DownloadLink { get; set; } = string.Empty;
    }

    public class SparkleUpdater
    {
        private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private readonly string _appCastUrl;
        private readonly ISignatureVerifier _signatureVerifier;
        private System.Threading.Timer? _timer;

        public SparkleUpdater(string appCastUrl, ISignatureVerifier signatureVerifier)
        {
            _appCastUrl = appCastUrl;
            _signatureVerifier = signatureVerifier;
        }

        public IUIFactory? UIFactory { get; set; }
        public bool RelaunchAfterUpdate { get; set; }
        public TimeSpan CheckInterval { get; set; } = TimeSpan.FromDays(1);

        /// <summary>
        /// Checks now and tells the user the outcome, including "up to date" and errors.
        /// </summary>
        public Task CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions = false) => CheckAsync(isUserRequest: true);

        /// <summary>
        /// Checks once per CheckInterval (the first time at once when doInitialCheck is set); only a
        /// newer version is shown.
        /// </summary>
        public void StartLoop(bool doInitialCheck)
        {
            var first = doInitialCheck ? TimeSpan.Zero : CheckInterval;
            var dispatcher = Application.Current?.Dispatcher;
            _timer = new System.Threading.Timer(_ => dispatcher?.InvokeAsync(() => CheckAsync(isUserRequest: false)),
                null, first, CheckInterval);
        }

        private async Task CheckAsync(bool isUserRequest)
        {
            var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            List<AppCastItem> updates;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var document = XDocument.Parse(await client.GetStringAsync(_appCastUrl));
                updates = document.Descendants("item")
                    .Select(item => new { item, enclosure = item.Element("enclosure") })
                    .Select(x => new AppCastItem
                    {
                        Title = (string?)x.item.Element("title") ?? string.Empty,
                        Version = (string?)x.enclosure?.Attribute(SparkleNs + "version")
                                  ?? (string?)x.item.Element(SparkleNs + "version") ?? string.Empty,
                        DownloadLink = (string?)x.enclosure?.Attribute("url") ?? string.Empty
                    })
                    .Where(u => System.Version.TryParse(u.Version, out var v) && v > current)
                    .OrderByDescending(u => System.Version.Parse(u.Version))
                    .ToList();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Xml.XmlException)
            {
                if (isUserRequest)
                    UIFactory?.ShowCannotDownloadAppcast(ex.Message);
                return;
            }

            if (updates.Count > 0)
                UIFactory?.CreateUpdateAvailableWindow(updates, _signatureVerifier, current.ToString(), _appCastUrl, !isUserRequest).Show();
            else if (isUserRequest)
                UIFactory?.ShowVersionIsUpToDate();
        }
    }
}

namespace NetSparkleUpdater.UI.WPF
{
    /// <summary>
    /// Message boxes for the plain messages; this stand-in has no progress or checking windows.
    /// </summary>
    public class UIFactory : IUIFactory
    {
        private sealed class NoWindow : IDownloadProgress, ICheckingForUpdates
        {
        }

        public IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier,
            string currentVersion, string appCastUrl, bool isInitialCheck) =>
            throw new NotSupportedException("The application supplies its own update window.");

        public IDownloadProgress CreateProgressWindow(string downloadTitle, string initialMessage) => new NoWindow();
        public ICheckingForUpdates ShowCheckingForUpdates() => new NoWindow();
        public void ShowUnknownInstallerFormatMessage(string downloadFileName) => Show($"Unknown installer format: {downloadFileName}");
        public void ShowVersionIsUpToDate() => Show("You have the latest version.");
        public void ShowVersionIsSkippedByUserRequest() => Show("You skipped this version.");
        public void ShowCannotDownloadAppcast(string errorMessage) => Show($"Could not check for updates: {errorMessage}");
        public bool CanShowToastMessages() => false;
        public void ShowToast(Action clickHandler) { }
        public void ShowDownloadErrorMessage(string description, string message) => Show($"{description}: {message}");
        public void Shutdown() { }

        private static void Show(string message) => MessageBox.Show(message, "Updates");
    }
}

namespace NetSparkleUpdater.UI.WPF.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute) => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => _execute();
    }
}
