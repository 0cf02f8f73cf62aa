// Stand-in for NetSparkleUpdater (not served here): SparkleUpdater reads the appcast at its URL and
// shows a newer version through the IUIFactory; on Install it downloads the enclosure, checks its
// Ed25519 signature, starts the installer and closes the app. Only the members the app calls.
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using log4net;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.Enums
{
    /// <summary>
    /// Mimics the part of NetSparkleUpdater the app uses. SparkleUpdater fetches the appcast and
    /// keeps the items whose version parses and is above the entry assembly's version, newest
    /// first. It hands them to the window made by the app's UI factory. Install downloads the
    /// enclosure, checks its Ed25519 signature with the given verifier, writes it to the temporary
    /// folder, starts it and shuts the app down. Unlike NetSparkleUpdater, the stub keeps no record
    /// of skipped versions and ignores ignoreSkippedVersions.
    /// </summary>
    public enum SecurityMode { OnlyVerifySoftwareDownloads }

    public enum UpdateAvailableResult { InstallUpdate, SkipUpdate, RemindMeLater }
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
        bool VerifySignature(string signature, byte[] data);
    }

    public interface IUpdateAvailable
    {
        event UserRespondedToUpdate? UserResponded;
        void Show();
        void Close();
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
    /// Checks downloads against the base64 Ed25519 public key; OnlyVerifySoftwareDownloads, the one
    /// mode the app uses, leaves the appcast itself unchecked. A missing signature fails.
    /// </summary>
    public class Ed25519Checker : ISignatureVerifier
    {
        private readonly string _publicKey;

        public Ed25519Checker(SecurityMode mode, string publicKey, string publicKeyFile) => _publicKey = publicKey;

        public bool VerifySignature(string signature, byte[] data)
        {
            if (string.IsNullOrWhiteSpace(signature))
                return false;
            try
            {
                var verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(_publicKey)));
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                return false;
            }
        }
    }
}

namespace NetSparkleUpdater
{
    public class AppCastItem
    {
        public string Version { get; set; } = string.Empty;
        public string DownloadLink { get; set; } = string.Empty;
        public string DownloadSignature { get; set; } = string.Empty;
    }

    public class SparkleUpdater
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SparkleUpdater));
        private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
        private readonly string _appCastUrl;
        private readonly ISignatureVerifier _signatureVerifier;
        private System.Threading.Timer? _timer;

        public SparkleUpdater(string appCastUrl, ISignatureVerifier signatureVerifier)
        {
            _appCastUrl = appCastUrl;
            _signatureVerifier = signatureVerifier;
        }

        public IUIFactory? UIFactory { get; set; }
        /// <summary>
        /// Nothing in this stub reads this, so the app is never relaunched after the installer
        /// starts, unlike NetSparkleUpdater, which restarts it when this is set.
        /// </summary>
        public bool RelaunchAfterUpdate { get; set; }

        /// <summary>
        /// Checks now and tells the user the outcome, including "up to date" and errors.
        /// </summary>
        public Task CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions = false) => CheckAsync(isUserRequest: true);

        /// <summary>
        /// Checks once a day (the first time at once when doInitialCheck is set); only a newer
        /// version is shown.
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
                        Version = (string?)x.enclosure?.Attribute(SparkleNs + "version")
                                  ?? (string?)x.item.Element(SparkleNs + "version") ?? string.Empty,
                        DownloadLink = (string?)x.enclosure?.Attribute("url") ?? string.Empty,
                        DownloadSignature = (string?)x.enclosure?.Attribute(SparkleNs + "edSignature") ?? string.Empty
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

            if (updates.Count > 0 && UIFactory != null)
            {
                var window = UIFactory.CreateUpdateAvailableWindow(updates, _signatureVerifier, current.ToString(), _appCastUrl, !isUserRequest);
                // Skip and Later only close the window, which it does itself.
                window.UserResponded += async (_, e) =>
                {
                    if (e.Result == UpdateAvailableResult.InstallUpdate)
                        await InstallAsync(e.UpdateItem);
                };
                window.Show();
            }
            else if (isUserRequest)
                UIFactory?.ShowVersionIsUpToDate();
        }

        /// <summary>
        /// Downloads the installer to the temporary folder and starts it only when its signature
        /// holds; then the app closes so the installer can replace it.
        /// </summary>
        private async Task InstallAsync(AppCastItem item)
        {
            byte[] installer;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                installer = await client.GetByteArrayAsync(item.DownloadLink);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                log.Error($"Could not download the update {item.DownloadLink}", ex);
                UIFactory?.ShowDownloadErrorMessage("Could not download the update", ex.Message);
                return;
            }

            if (!_signatureVerifier.VerifySignature(item.DownloadSignature, installer))
            {
                log.Error($"The signature of {item.DownloadLink} is missing or wrong; the update is not installed.");
                UIFactory?.ShowDownloadErrorMessage("The update is not installed", "Its signature is missing or wrong.");
                return;
            }

            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
            await File.WriteAllBytesAsync(path, installer);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            log.Info($"Starting the installer {path}");
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            UIFactory?.Shutdown();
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

        /// <summary>
        /// Throws instead of building a window, unlike NetSparkleUpdater's WPF factory, which
        /// returns its own update window; SparkleUpdater here therefore needs a factory from the
        /// app.
        /// </summary>
        public IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier,
            string currentVersion, string appCastUrl, bool isInitialCheck) =>
            throw new NotSupportedException("The application supplies its own update window.");

        /// <summary>
        /// Opens nothing: the empty NoWindow stands in where the WPF factory opens a progress or
        /// checking window.
        /// </summary>
        public IDownloadProgress CreateProgressWindow(string downloadTitle, string initialMessage) => new NoWindow();
        public ICheckingForUpdates ShowCheckingForUpdates() => new NoWindow();
        public void ShowUnknownInstallerFormatMessage(string downloadFileName) => Show($"Unknown installer format: {downloadFileName}");
        public void ShowVersionIsUpToDate() => Show("You have the latest version.");
        public void ShowVersionIsSkippedByUserRequest() => Show("You skipped this version.");
        public void ShowCannotDownloadAppcast(string errorMessage) => Show($"Could not check for updates: {errorMessage}");
        /// <summary>
        /// Toasts are off here, and ShowToast ignores its handler, unlike the WPF factory, which
        /// can show a toast.
        /// </summary>
        public bool CanShowToastMessages() => false;
        public void ShowToast(Action clickHandler) { }
        public void ShowDownloadErrorMessage(string description, string message) => Show($"{description}: {message}");
        public void Shutdown() => Application.Current?.Shutdown();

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
