/*
 * Starts the WPF application on Prism with Unity. The constructor hooks the unhandled-exception
 * handlers, upgrades user settings and builds log4net logging: a rolling file per process plus an
 * in-memory appender. It then routes WPF binding errors into that log and applies the theme and
 * the saved language. Prism then calls RegisterTypes to wire the singleton services and navigable
 * views, creates the Shell window, and in OnInitialized restores the last view in MainRegion, logs
 * launch details and may show the email dialog. File-logging failures reach the user through
 * ReportLogFileError, which reports only the first one.
 */
using static API_Inspector.LanguageDiscovery;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Engine;
using Engine.OAuth;
using Prism.Ioc;
using Prism.Navigation.Regions;
using Prism.Unity;
using API_Inspector.ViewModels;
using API_Inspector.Views;

namespace API_Inspector
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : PrismApplication
    {
        private const string MainRegionName = "MainRegion";
        private const string DefaultViewName = "Request";
        /// <summary>
        /// Assigned at the end of InitializeLogging; the exception handlers, the trace listener and
        /// OnInitialized all write to it, so it must be set before any of them runs.
        /// </summary>
        private static ILog log;
        /// <summary>
        /// Public so code outside App can reach the appenders; both stay null until
        /// InitializeLogging creates them.
        /// </summary>
        public static log4net.Appender.MemoryAppender MemoryAppender { get; private set; }
        public static RollingFileAppender RollingFileAppender { get; private set; }
        /// <summary>
        /// Set by the first call to ReportLogFileError, so the user sees at most one Logging Error
        /// report per process however many file errors follow.
        /// </summary>
        private static bool _logFileErrorReported;

        /// <summary>
        /// Forwards trace text from WPF binding diagnostics to the log at Error level and drops
        /// blank fragments. Write and WriteLine behave the same, so a message traced in several
        /// pieces becomes several log entries.
        /// </summary>
        private sealed class Log4NetTraceListener : TraceListener
        {
            public override void Write(string message)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    log.Error(message);
                }
            }

            public override void WriteLine(string message)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    log.Error(message);
                }
            }
        }

        /// <summary>
        /// Given to the rolling file appender so that log4net's own file-writing errors reach
        /// ReportLogFileError. Each message is prefixed with the log path and, in the
        /// three-argument overload, the error code.
        /// </summary>
        private sealed class LogFileErrorHandler : IErrorHandler
        {
            private readonly string _logFilePath;

            public LogFileErrorHandler(string logFilePath)
            {
                _logFilePath = logFilePath;
            }

            public void Error(string message)
            {
                ReportLogFileError($"File logging error for '{_logFilePath}': {message}");
            }

            public void Error(string message, Exception e)
            {
                ReportLogFileError($"File logging error for '{_logFilePath}': {message}", e);
            }

            public void Error(string message, Exception e, ErrorCode errorCode)
            {
                ReportLogFileError($"File logging error for '{_logFilePath}' ({errorCode}): {message}", e);
            }
        }

        /// <summary>
        /// The order matters: the handlers come first so later setup failures are caught, settings
        /// are upgraded before anything reads them, and logging exists before binding diagnostics,
        /// which writes to log.
        /// </summary>
        public App()
        {
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Runs before SelectedCulture is read below, so the language comes from the upgraded
            // settings.
            EnsureSettingsUpgraded();
            InitializeLogging();
            // Must follow InitializeLogging, because both the listener and this method's catch
            // block write to log.
            InitializeBindingDiagnostics();
            API_Inspector.Themes.ThemeSettings.RefreshFromSystem();

            // Apply saved language
            var savedCulture = API_Inspector.Properties.Settings.Default.SelectedCulture;
            // A blank setting leaves the current culture as it is.
            if (!string.IsNullOrWhiteSpace(savedCulture))
            {
                LanguageManager.SetLanguage(savedCulture);
            }
        }

        /// <summary>
        /// Upgrades only while UpgradeRequired is set. The flag is cleared and saved even when
        /// Upgrade throws, so a failing upgrade is not retried on every launch.
        /// </summary>
        private void EnsureSettingsUpgraded()
        {
            if (API_Inspector.Properties.Settings.Default.UpgradeRequired)
            {
                try
                {
                    API_Inspector.Properties.Settings.Default.Upgrade();
                }
                catch
                {
                    // If upgrade fails, the settings file may have been corrupted
                }

                // Clear the flag regardless
                API_Inspector.Properties.Settings.Default.UpgradeRequired = false;
                // Persists the cleared flag, so the next start skips the upgrade.
                API_Inspector.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Raised for exceptions on any thread. It shows the exception text, or a fixed message
        /// when the thrown object is not an Exception. The runtime still terminates the process
        /// after this handler returns.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                log.Error("Unhandled domain exception:" + e.ExceptionObject);
                MessageBox.Show((e.ExceptionObject as Exception)?.ToString() ?? "Unhandled domain exception", "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                log.Error("Error displaying domain exception dialog", ex);
            }
        }

        /// <summary>
        /// Handles exceptions thrown on the UI dispatcher. Marking them handled keeps the
        /// application running instead of letting WPF end it.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                log.Error("Dispatcher unhandled exception: " + e.Exception);
                MessageBox.Show(e.Exception.ToString(), "Dispatcher Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                log.Error("Error displaying dispatcher exception dialog", ex);
            }
            // Outside the try, so the exception counts as handled even when logging or the dialog
            // fails.
            e.Handled = true;
        }

        protected override Window CreateShell()
        {
            // Resolving through the container lets Shell's constructor receive registered
            // services; Prism shows the returned window as the main window.
            return Container.Resolve<Shell>();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Resolved only to create the singleton now, so its Navigated hooks are attached
            // before the navigation below, and that first navigation is recorded too.
            Container.Resolve<RegionNavigationTracker>();
            var regionManager = Container.Resolve<IRegionManager>();

            // Navigate to last saved view instead of always Request
            var lastView = API_Inspector.Properties.Settings.Default.LastView;
            // LastView holds the Uri string that RegionNavigationTracker saved; when it is empty,
            // the default Request view is used.
            if (!string.IsNullOrEmpty(lastView))
            {
                regionManager.RequestNavigate(MainRegionName, lastView);
            }
            else
            {
                regionManager.RequestNavigate(MainRegionName, DefaultViewName);
            }

            // Ensure threads use current culture
            var culture = CultureInfo.CurrentCulture;
            // New threads, such as thread-pool work, start with the UI thread's culture instead of
            // the system default.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // Falls back to "unknown" when there is no entry assembly or it has no version.
            string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            log.Info("API Inspector Version: " + version);

            log.Info("Machine Name: " + Environment.MachineName);
            log.Info("User Name: " + Environment.UserName);
            // The count is read, incremented and saved, so it includes this launch; a stored 4 is
            // logged and saved as 5.
            int launches = API_Inspector.Properties.Settings.Default.AppLaunches;
            launches += 1;

            log.Info($"Application launch: {launches}");
            API_Inspector.Properties.Settings.Default.AppLaunches = launches;
            API_Inspector.Properties.Settings.Default.Save();

            // Asked once: either answer sets a setting that keeps the dialog away afterwards.
            if (!API_Inspector.Properties.Settings.Default.EmailProvided &&
                !API_Inspector.Properties.Settings.Default.EmailDialogDismissed)
            {
                // Modal and owned by the shell window; OnInitialized does not return until the
                // dialog closes.
                new EmailCaptureDialog { Owner = MainWindow }.ShowDialog();
            }
        }

        /// <summary>
        /// Registers application services and shared infrastructure with the
        /// Prism/Unity dependency injection container.
        /// </summary>
        /// <param name="containerRegistry">
        /// The Prism container used to register application types and interface
        /// implementations for dependency injection.
        /// </param>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Credentials loader
            // The folder is read on every load, so Open Folder reloads the chosen folder's file.
            containerRegistry.RegisterSingleton<ICredentialsLoader>(
                 c => new CredentialsLoader(() => API_Inspector.Properties.Settings.Default.WorkFolder));

            // Credentials store
            containerRegistry.RegisterSingleton<ICredentialsStore>(c =>
            {
                // When loading credentials fails, an empty store is created in WorkFolder and
                // saved immediately so a file exists for later edits. The store saves to the
                // WorkFolder of the moment, so after Open Folder it writes the chosen folder's file.
                Func<string> path = () => Path.Combine(API_Inspector.Properties.Settings.Default.WorkFolder, CredentialsLoader.FileName);
                // Load reads the file in the WorkFolder that is current when the store is first
                // resolved; on success its data seeds the store.
                var creds = c.Resolve<ICredentialsLoader>().Load();
                if (creds.Success)
                {
                    return new CredentialsStore(path, creds.Data);
                }

                var store = new CredentialsStore(path, new Dictionary<string, object>());
                store.Save();

                return store;
            });

            // Variable store
            containerRegistry.RegisterSingleton<IVariableStore>(
                c => new VariableStore(
                    c.Resolve<ICredentialsStore>()));

            // REST API client
            containerRegistry.RegisterSingleton<IRestApiClient>(
                c => new RestApiClient(
                    c.Resolve<ICredentialsStore>(),
                    c.Resolve<IVariableStore>()));

            // Test runner
            containerRegistry.RegisterSingleton<ITestRunner>(
                c => new TestRunner(
                    c.Resolve<IVariableStore>()));

            // Test repository
            containerRegistry.RegisterSingleton<ITestRepository, FileTestRepository>();

            // Test suite
            containerRegistry.RegisterSingleton<ITestSuite>(
                c => new TestSuite(
                    c.Resolve<ITestRunner>(),
                    c.Resolve<ITestRepository>(),
                    c.Resolve<IVariableStore>()));
            
            // Test Explorer view model
            containerRegistry.RegisterSingleton<TestExplorerViewModel, TestExplorerViewModel>();
            // Maps the interface onto the TestExplorerViewModel singleton, so both resolve to one
            // shared instance rather than two.
            containerRegistry.RegisterSingleton<ITestExplorerRefresher>(c => c.Resolve<TestExplorerViewModel>());

            // Shell services, shared by every view that asks for them
            containerRegistry.RegisterSingleton<IStatusBarService, StatusBarService>();
            containerRegistry.RegisterSingleton<IPopOutService, PopOutService>();
            containerRegistry.RegisterSingleton<IMockApiServerService, MockApiServerService>();
            containerRegistry.RegisterSingleton<IOAuthService>(c => new OAuthService());
            // A singleton, so the instance created in OnInitialized is the one that stays
            // subscribed to navigation.
            containerRegistry.RegisterSingleton<RegionNavigationTracker, RegionNavigationTracker>();
            containerRegistry.RegisterSingleton<LogViewViewModel, LogViewViewModel>();
            containerRegistry.RegisterSingleton<RequestViewModel, RequestViewModel>();
            containerRegistry.RegisterSingleton<AuthorizationViewModel, AuthorizationViewModel>();

            // Receives the same RequestViewModel singleton that every other resolve returns.
            containerRegistry.RegisterSingleton<QueryParamsViewModel>(
                c => new QueryParamsViewModel(
                    c.Resolve<ITestSuite>(),
                    c.Resolve<IPopOutService>(),
                    c.Resolve<RequestViewModel>()));

            // Views, under the names the menu and NavigationOrder navigate to
            containerRegistry.RegisterForNavigation<Request>("Request");
            containerRegistry.RegisterForNavigation<QueryParams>("QueryParams");
            containerRegistry.RegisterForNavigation<Variables>("Variables");
            containerRegistry.RegisterForNavigation<TestExplorer>("TestExplorer");
            containerRegistry.RegisterForNavigation<Settings>("Settings");
            containerRegistry.RegisterForNavigation<MockApiServer>("MockApiServer");
            containerRegistry.RegisterForNavigation<Headers>("Headers");
            containerRegistry.RegisterForNavigation<Hmac>("HMAC");
            containerRegistry.RegisterForNavigation<ImportCurl>("ImportCurl");
            containerRegistry.RegisterForNavigation<LogView>("LogView");
            containerRegistry.RegisterForNavigation<About>("About");
            containerRegistry.RegisterForNavigation<Assertions>("Assertions");
            containerRegistry.RegisterForNavigation<Authorization>("Authorization");
            containerRegistry.RegisterForNavigation<AuthNone>("AuthNone");
            containerRegistry.RegisterForNavigation<AuthBasic>("AuthBasic");
            containerRegistry.RegisterForNavigation<AuthBearer>("AuthBearer");
            containerRegistry.RegisterForNavigation<OAuthPanel>("OAuthPanel");
        }

        /// <summary>
        /// Configures log4net in code. It adds a size-rolling file under
        /// LocalApplicationData\ApiInspector and a memory appender to the root logger at Debug, and
        /// assigns log last.
        /// </summary>
        private void InitializeLogging()
        {
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ApiInspector");

            // The process id in the file name gives each running instance its own log; process
            // 4312 writes ApiInspector_4312.txt.
            int processId = Process.GetCurrentProcess().Id;
            string logFileLocation = Path.Combine(appDataPath, $"ApiInspector_{processId}.txt");

            try
            {
                string? logDirectory = Path.GetDirectoryName(logFileLocation);
                if (!string.IsNullOrWhiteSpace(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                // Validate file accessibility early so logging errors are visible immediately.
                using var probeStream = new FileStream(logFileLocation, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                // Only reports the problem; setup goes on, and later write failures arrive through
                // LogFileErrorHandler.
                ReportLogFileError($"Failed to initialize file logging: {logFileLocation}", ex);
            }

            // Gives %property{activityid} a value for events on every thread. The logical-thread
            // value set below takes precedence wherever it applies.
            GlobalContext.Properties["activityid"] = Guid.Empty.ToString("N").Substring(0, 8);

            var hierarchy = (Hierarchy)LogManager.GetRepository();

            // Rolling file appender
            var fileLayout = new PatternLayout
            {
                ConversionPattern = "%utcdate{yyyy-MM-ddTHH:mm:ss.fffZ} %-5level %property{activityid} %message%newline"
            };
            fileLayout.ActivateOptions();

            // Rolls by size: when the file reaches 1GB it becomes a numbered backup, and at most 5
            // backups are kept. StaticLogFileName keeps the active file under the same name.
            RollingFileAppender = new RollingFileAppender
            {
                AppendToFile = true,
                File = logFileLocation,
                Layout = fileLayout,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "1GB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true,
                ErrorHandler = new LogFileErrorHandler(logFileLocation)
            };

            // log4net applies settings such as File and the rolling options only when
            // ActivateOptions runs, so it comes before the appender is attached.
            RollingFileAppender.ActivateOptions();

            // Debug lets every event from Debug upward reach both appenders.
            hierarchy.Root.Level = Level.Debug;

            // Memory appender for UI
            var memoryLayout = new PatternLayout
            {
                ConversionPattern = "%utcdate{HH:mm:ss} %-5level %property{activityid} %message%newline"
            };
            memoryLayout.ActivateOptions();

            MemoryAppender = new log4net.Appender.MemoryAppender
            {
                Layout = memoryLayout
            };

            MemoryAppender.ActivateOptions();

            hierarchy.Root.AddAppender(MemoryAppender);
            hierarchy.Root.AddAppender(RollingFileAppender);
            hierarchy.Configured = true;

            LogicalThreadContext.Properties["activityid"] = Guid.Empty.ToString("N").Substring(0, 8);

            // With Threshold at All, the file appender filters nothing beyond what the root's
            // Debug level already passes.
            RollingFileAppender.Threshold = Level.All;
            RollingFileAppender.ActivateOptions();

            // Assigned only after the appenders are attached, so the first message through log
            // already reaches the file and memory.
            log = LogManager.GetLogger(typeof(App));
        }

        private void InitializeBindingDiagnostics()
        {
            try
            {
                // Surface XAML/WPF binding failures through log4net so hidden UI issues
                // (e.g. invalid property paths) are visible in the console log.
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
                // The listener writes through log.Error, so each binding error lands in both the
                // file and the memory appender.
                PresentationTraceSources.DataBindingSource.Listeners.Add(new Log4NetTraceListener());
            }
            catch (Exception ex)
            {
                log.Error("Failed to initialize WPF binding diagnostics logging", ex);
            }
        }

        /// <summary>
        /// Acts only on the first call per process. The flag is set before anything that could
        /// fail, so an error raised while reporting cannot trigger a second report. BeginInvoke
        /// queues the dialog so the method can be called from any thread, including the appender's,
        /// without blocking. With no Application yet, only Trace.TraceError receives the message.
        /// </summary>
        private static void ReportLogFileError(string message, Exception exception = null)
        {
            if (_logFileErrorReported)
            {
                return;
            }

            _logFileErrorReported = true;
            try
            {
                // With an exception, the message is followed by a newline and
                // exception.ToString(), which includes the stack trace.
                var details = exception == null ? message : $"{message}{Environment.NewLine}{exception}";
                Trace.TraceError(details);
                var appDispatcher = Application.Current?.Dispatcher;
                if (appDispatcher != null)
                {
                    appDispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(
                            details,
                            "Logging Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }));
                }
            }
            catch
            {
                // Ignore UI notification failures.
            }
        }

    }
}
