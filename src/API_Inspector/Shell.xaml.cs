using Engine;
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.UI.WPF;
using Ookii.Dialogs.Wpf;
using Prism.Ioc;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using API_Inspector.ViewModels;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows;
using MessageBox = System.Windows.MessageBox;
using Properties = API_Inspector.Properties;
using API_Inspector.Properties;

namespace API_Inspector
{
    public partial class Shell
    {
        /// <summary>
        /// The WindowPlacement layout must match the native WINDOWPLACEMENT, because placements are
        /// saved and restored as raw struct bytes.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WindowPlacement lpwndpl);
        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, out WindowPlacement lpwndpl);

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Shell));
        private SparkleUpdater _sparkle;
        private readonly ITestSuite _testSuite;
        private readonly IContainerProvider _containerProvider;

        // Status bar state machine — one source of truth for the bottom strip.
        private StatusBarController? _statusBar;
        /// <summary>
        /// Set once Window_Closing has finished its saves, so the Close it then calls goes through.
        /// </summary>
        private bool _closeConfirmed;

        /// <summary>
        /// These match the Win32 show-command values SW_SHOWNORMAL and SW_SHOWMINIMIZED.
        /// </summary>
        private const int SwShowNormal = 1;
        private const int SwShowMinimized = 2;

        public Shell(ITestSuite testSuite, IContainerProvider containerProvider)
        {
            InitializeComponent();
            _testSuite = testSuite;
            _containerProvider = containerProvider;

            // attach the glow effect to this window
            WindowGlowEffect.Attach(this);

            // Created in the constructor so _sparkle is never null when Window_Loaded wires the
            // update callback and starts the check loop.
            _sparkle = new NetSparkleUpdater.SparkleUpdater("https://updates.example/Releases/appcast.xml",
                new Ed25519Checker(NetSparkleUpdater.Enums.SecurityMode.OnlyVerifySoftwareDownloads, "zWUH6hRwkIOeX6c48QLXoE6HwiYS6D3KxIGrSOv5ZFU=", "NetSparkle_Ed25519.pub"))
            {
                UIFactory = new FluentUIFactory(),
                RelaunchAfterUpdate = true
            };
        }

        // Restore window position and size from Properties settings.
        // Uses WINDOWPLACEMENT (saved as base64 in Settings.WindowPlacement) so position is applied before the window is shown.

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var wp = DeserializePlacement(Properties.Settings.Default.WindowPlacement);
                if (wp.HasValue)
                {
                    var w = wp.Value;
                    // Ensure correct structure length for SetWindowPlacement
                    w.length = Marshal.SizeOf(typeof(WindowPlacement));
                    // Saved flags are dropped, so the placement is applied with no flags.
                    w.flags = 0;
                    // Convert "minimized" to a normal show command so the app never starts hidden
                    w.showCmd = (w.showCmd == SwShowMinimized) ? SwShowNormal : w.showCmd;
                    var helper = new WindowInteropHelper(this);
                    SetWindowPlacement(helper.Handle, ref w);
                }
            }
            catch
            {
                // Runs only when restoring throws. A blank or unreadable setting returns null and
                // leaves the XAML size unchanged. Sizes under 100 or NaN become 900x600, centred
                // in the working area. Example: working area 1920 wide, width 900 gives Left =
                // (1920 - 900) / 2 = 510.
                if (Width < 100 || double.IsNaN(Width)) Width = 900;
                if (Height < 100 || double.IsNaN(Height)) Height = 600;

                var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
                Left = screen.WorkingArea.Left + (screen.WorkingArea.Width - Width) / 2;
                Top = screen.WorkingArea.Top + (screen.WorkingArea.Height - Height) / 2;
            }
        }

        /// <summary>
        /// Returns null for blank text, bad base64 or a byte count that differs from the struct
        /// size. It never throws.
        /// </summary>
        private static WindowPlacement? DeserializePlacement(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64)) return null;
            try
            {
                var bytes = Convert.FromBase64String(base64);
                var size = Marshal.SizeOf(typeof(WindowPlacement));
                // The exact-size check keeps PtrToStructure from reading past the copied buffer.
                if (bytes.Length != size) return null;
                var ptr = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.Copy(bytes, 0, ptr, size);
                    return Marshal.PtrToStructure<WindowPlacement>(ptr);
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            catch
            {
                return null;
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialize the status-bar state machine on the dispatcher thread (required by WPF).
            _statusBar = new StatusBarController(ReadyText, BusyDots, Dot1, Dot2, Dot3, RequestInfoText);

            // Wire the app-wide service so anything with only IStatusBarService can update the bar.
            if (_containerProvider.Resolve<IStatusBarService>() is StatusBarService sbService)
                sbService.Initialize(_statusBar);

            // Boot state: Ready, no activity.
            _statusBar.SetBusy(false);

            // Wire the check-for-updates callback into the ViewModel.
            if (DataContext is ShellViewModel svm)
            {
                // The lambda reads _sparkle at click time, so the updater must stay alive for the
                // window's lifetime.
                svm.SetCheckForUpdatesCallback(() => _sparkle.CheckForUpdatesAtUserRequest(false));
            }

            // Report app launch usage.
            var machineId = MachineInfo.GetSerialNumber();
            // Falls back to "unknown" when there is no entry assembly or no version.
            var appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            // Not awaited, so startup continues without waiting for the report.
            UsageReporter.ReportUsageAsync(machineId, appVersion);

            // Start periodic checks without forcing an initial run (which would bypass frequency/window gating)
            _sparkle.StartLoop(true);

            // Log current version and working folder
            var appVersionLog = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            log.Info("Current app version: " + appVersionLog);

            var startPath = Properties.Settings.Default.WorkFolder;
            // A saved folder that no longer exists is skipped, and the current directory is kept.
            if (!string.IsNullOrEmpty(startPath) && Directory.Exists(startPath))
            {
                log.Info("Set working folder to: " + startPath);
                // This changes the process-wide current directory, so later relative paths resolve
                // against WorkFolder.
                Directory.SetCurrentDirectory(startPath);
            }

            _statusBar.SetBusy(false);
        }

        /// <summary>
        /// This is the inverse of DeserializePlacement. The output is always exactly Marshal.SizeOf
        /// bytes, so its size check accepts it.
        /// </summary>
        private static string SerializePlacement(WindowPlacement wp)
        {
            int size = Marshal.SizeOf(typeof(WindowPlacement));
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(wp, ptr, false);
                var bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, size);
                return Convert.ToBase64String(bytes);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Order matters. The unsaved-changes prompt comes first so Cancel can stop the close
        /// before placement or settings are written. Settings.Save runs last so it persists
        /// LastFile and WindowPlacement. The close is held until the awaited saves are done, then
        /// made again.
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_closeConfirmed)
                return;
            // Set before the first await: Closing reads Cancel when this handler first returns.
            e.Cancel = true;

            // If the test suite has unsaved changes, prompt the user first.
            if (_testSuite.IsDirty)
            {
                var choice = MessageBox.Show(
                    Strings.ShellUnsavedChangesMessage,
                    Strings.ShellUnsavedChangesTitle,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);

                // Cancel keeps the window open and skips everything below.
                if (choice == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

                if (choice == MessageBoxResult.Yes)
                {
                    // Save silently to the last known file if available, otherwise prompt.
                    try
                    {
                        // A file chosen here goes into LastFile, so the final Settings.Save
                        // persists it.
                        if (string.IsNullOrEmpty(Properties.Settings.Default.LastFile))
                        {
                            var saveDialog = new VistaSaveFileDialog
                            {
                                Title = Strings.ShellViewModelSaveFileDialogTitle,
                                Filter = Strings.ShellViewModelFileDialogApiFileFilter,
                                DefaultExt = ".api",
                                AddExtension = true,
                                OverwritePrompt = true
                            };
                            if (saveDialog.ShowDialog() != true) return;
                            Properties.Settings.Default.LastFile = saveDialog.FileName;
                        }

                        await _testSuite.SaveAsync(Properties.Settings.Default.LastFile!);
                        log.Info("Test suite saved before exit");
                    }
                    catch (Exception ex)
                    {
                        log.Error("Error saving test suite before exit", ex);
                        // Answering Yes lets the close go ahead without a successful save. Any
                        // other answer cancels the close.
                        var retry = MessageBox.Show(
                            Strings.ShellSaveFailedMessage,
                            Strings.ShellSaveFailedTitle,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            MessageBoxResult.No);
                        if (retry != MessageBoxResult.Yes)
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                }
                // No: discard changes and close.
            }

            // Save window placement
            var wp = new WindowPlacement();
            // Read in Closing while the window handle still exists.
            GetWindowPlacement(new WindowInteropHelper(this).Handle, out wp);
            Properties.Settings.Default.WindowPlacement = SerializePlacement(wp);

            // Auto-save if enabled and no unsaved changes remain
            if (Properties.Settings.Default.AutoSaveTest)
            {
                try
                {
                    // Runs only when nothing is dirty. After a "No" answer the discarded changes
                    // are not written to LastFile.
                    if (!_testSuite.IsDirty && !string.IsNullOrEmpty(Properties.Settings.Default.LastFile))
                    {
                        await _testSuite.SaveAsync(Properties.Settings.Default.LastFile!);
                        log.Info("Test suite auto-saved on exit");
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Error auto-saving test suite on exit", ex);
                }
            }

            // Safely save settings (do not dispose the global settings object)
            Properties.Settings.Default.Save();

            _closeConfirmed = true;
            // Posted, because Close cannot be called while this Closing is still running.
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}
