/*
 * Acts as the Prism view model behind the main window. It exposes the menu commands as ICommand
 * properties, and most of them navigate the "MainRegion" region to a named view. Others do file
 * work: saving and loading .api tests, HAR export and import, copying the current request as a
 * curl line, and switching the working folder. The shared test suite is the central state; load,
 * save and HAR import write into it, and its IsDirty changes rebuild the window title from
 * Settings.Default.LastFile. The constructor starts loading the last file without awaiting it, and
 * the load and import paths first call ConfirmReplaceCurrentTestAsync so unsaved edits can be
 * saved or dropped.
 */
using Engine;
using log4net;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using API_Inspector.Properties;

namespace API_Inspector.ViewModels
{
    /// <summary>
    /// BindableBase supplies SetProperty and RaisePropertyChanged, which notify WPF bindings when
    /// WindowTitle and IsMockApiServerRunning change at runtime.
    /// </summary>
    public class ShellViewModel : BindableBase
    {
        /// <summary>
        /// Shared test suite that every file command reads or replaces; ApplyHarImportToTestSuite
        /// also requires it to be the concrete TestSuite type.
        /// </summary>
        private readonly ITestSuite _testSuite;
        /// <summary>
        /// Credential store that ReloadCredentials empties and refills whenever a new working
        /// folder is chosen.
        /// </summary>
        private readonly ICredentialsStore _credentials;
        /// <summary>
        /// Source of credential data for ReloadCredentials; its result reports Success and carries
        /// the key/value pairs in Data.
        /// </summary>
        private readonly ICredentialsLoader _credentialsLoader;

        // Navigation MenuCommands
        public ICommand MenuFileExitCommand => _menuFileExitCommand;
        public ICommand MenuFileOpenFolderCommand => _menuFileOpenFolder;
        public ICommand MenuFileSaveTestCommand => _menuFileSaveTestCommand;
        public ICommand MenuFileLoadTestCommand => _menuFileLoadTestCommand;
        public ICommand MenuViewRequestCommand => _menuViewRequestCommand;
        public ICommand MenuViewAssertionsCommand => _menuViewAssertionsCommand;
        public ICommand MenuViewLogViewCommand => _menuViewLogCommand;
        public ICommand MenuHelpAboutCommand => _menuHelpAboutCommand;
        public ICommand MenuHelpHelpCommand => _menuHelpHelpCommand;
        public ICommand MenuHelpCheckForUpdatesCommand => _menuHelpCheckForUpdatesCommand;
        public ICommand MenuViewAuthorizationCommand => _menuViewAuthorizationCommand;
        public ICommand MenuViewSettingCommand => _menuViewSettingsCommand;

        // Additional MenuCommands
        public ICommand MenuFileOpenWorkingFolderCommand => _menuFileOpenWorkingFolderCommand;
        /// <summary>
        /// Builds a one-line curl command from the current request via BuildCurlCommand and places
        /// it on the clipboard.
        /// </summary>
        public ICommand MenuFileCopyAsCurlCommand => _menuFileCopyAsCurlCommand;
        /// <summary>
        /// Does not parse curl here; it only navigates to the ImportCurl view.
        /// </summary>
        public ICommand MenuFileCreateTestFromCurlCommand => _menuFileCreateTestFromCurlCommand;
        public ICommand MenuFileExportAsHarCommand => _menuFileExportAsHarCommand;
        public ICommand MenuFileImportFromHarCommand => _menuFileImportFromHarCommand;
        public ICommand MenuViewHeadersCommand => _menuViewHeadersCommand;
        public ICommand MenuViewQueryParamsCommand => _menuViewQueryParamsCommand;
        public ICommand MenuViewTestExplorerCommand => _menuViewTestExplorerCommand;
        public ICommand MenuViewVariablesCommand => _menuViewVariablesCommand;
        public ICommand MenuToolsHMACCommand => _menuToolsHMACCommand;
        public ICommand MenuToolsMockApiServerCommand => _menuToolsMockApiServerCommand;

        // MenuCommands
        private ICommand _menuFileSaveTestCommand;
        private ICommand _menuFileLoadTestCommand;
        private ICommand _menuFileExitCommand;
        private ICommand _menuFileOpenFolder;
        private ICommand _menuViewLogCommand;
        private ICommand _menuViewRequestCommand;
        private ICommand _menuViewAuthorizationCommand;
        private ICommand _menuHelpAboutCommand;
        private ICommand _menuHelpHelpCommand;
        private ICommand _menuHelpCheckForUpdatesCommand;
        private ICommand _menuViewSettingsCommand;
        private ICommand _menuViewAssertionsCommand;

        // Additional MenuCommands
        private ICommand _menuFileOpenWorkingFolderCommand;
        private ICommand _menuFileCopyAsCurlCommand;
        private ICommand _menuFileCreateTestFromCurlCommand;
        private ICommand _menuFileExportAsHarCommand;
        private ICommand _menuFileImportFromHarCommand;
        private ICommand _menuViewHeadersCommand;
        private ICommand _menuViewQueryParamsCommand;
        private ICommand _menuViewTestExplorerCommand;
        private ICommand _menuViewVariablesCommand;
        private ICommand _menuToolsHMACCommand;
        private ICommand _menuToolsMockApiServerCommand;

        private readonly IRegionManager _regionManager;
        private readonly IMockApiServerService _mockApiServerService;
        /// <summary>
        /// Used only by ExecuteMenuViewLog, which pulls the log view back into the main window
        /// before navigating to it.
        /// </summary>
        private readonly IPopOutService _popOutService;
        /// <summary>
        /// The log view model handed to the pop-out service so it knows which view to bring back
        /// in.
        /// </summary>
        private readonly LogViewViewModel _logViewModel;
        private readonly ITestExplorerRefresher _testExplorerRefresher;

        /// <summary>
        /// Reads the service flag on each access; MockApiServerService_PropertyChanged raises the
        /// change notification under this name so bindings re-read it.
        /// </summary>
        public bool IsMockApiServerRunning => _mockApiServerService.IsRunning;

        /// <summary>
        /// Command to cycle through views in the MainRegion.
        /// </summary>
        public DelegateCommand CycleViewCommand { get; }

        /// <summary>
        /// Starts as the bare product name; UpdateWindowTitle later adds the file name and a
        /// trailing * while the suite is dirty.
        /// </summary>
        private string _windowTitle = "API Inspector";
        public string WindowTitle
        {
            get => _windowTitle;
            set => SetProperty(ref _windowTitle, value);
        }

        /// <summary>
        /// Set through SetCheckForUpdatesCallback; while it is null, the Check for Updates item
        /// does nothing.
        /// </summary>
        private Action _checkForUpdatesCallback;

        /// <summary>
        /// Localized texts read once at construction and reused by every message box that needs
        /// them.
        /// </summary>
        private string _uiDispatcherNotAvailableMessage = Strings.ShellViewModelUIDispatcherNotAvailableMessage;
        private string _cannotLoadFileTitle = Strings.ShellViewModelCannotLoadFileDialogTitle;
        private static readonly ILog log = LogManager.GetLogger(typeof(ShellViewModel));

        /// <summary>
        /// Six of the dependencies are checked for null and throw ArgumentNullException;
        /// popOutService and logViewModel are stored as given.
        /// </summary>
        public ShellViewModel(
            IRegionManager regionManager,
            ITestSuite testSuite,
            ICredentialsStore credentials,
            ICredentialsLoader credentialsLoader,
            ITestExplorerRefresher testExplorerRefresher,
            IMockApiServerService mockApiServerService,
            IPopOutService popOutService,
            LogViewViewModel logViewModel)
        {
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
            _testSuite = testSuite ?? throw new ArgumentNullException(nameof(testSuite));
            _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _credentialsLoader = credentialsLoader ?? throw new ArgumentNullException(nameof(credentialsLoader));
            _testExplorerRefresher = testExplorerRefresher ?? throw new ArgumentNullException(nameof(testExplorerRefresher));
            _mockApiServerService = mockApiServerService ?? throw new ArgumentNullException(nameof(mockApiServerService));

            // Each command is a DelegateCommand with an execute delegate only, so CanExecute is
            // always true and every menu item stays enabled.
            _menuFileExitCommand = new DelegateCommand(ExecuteMenuFileExit);
            _menuViewRequestCommand = new DelegateCommand(ExecuteMenuViewRequest);
            _menuViewLogCommand = new DelegateCommand(ExecuteMenuViewLog);
            _menuViewAuthorizationCommand = new DelegateCommand(ExecuteMenuViewAuthorization);
            _menuViewAssertionsCommand = new DelegateCommand(ExecuteMenuViewAssertions);
            _menuHelpAboutCommand = new DelegateCommand(ExecuteMenuHelpAbout);
            _menuHelpHelpCommand = new DelegateCommand(ExecuteMenuHelpHelp);
            _menuHelpCheckForUpdatesCommand = new DelegateCommand(ExecuteMenuHelpCheckForUpdates);
            _menuViewSettingsCommand = new DelegateCommand(ExecuteMenuViewSettings);
            _menuFileOpenFolder = new DelegateCommand(ExecuteMenuFileOpenFolder);
            _menuFileSaveTestCommand = new DelegateCommand(ExecuteMenuFileSaveTest);
            _menuFileLoadTestCommand = new DelegateCommand(ExecuteMenuFileLoadTest);
            CycleViewCommand = new DelegateCommand(CycleView);
            _menuFileOpenWorkingFolderCommand = new DelegateCommand(ExecuteMenuFileOpenWorkingFolder);
            _menuFileCopyAsCurlCommand = new DelegateCommand(ExecuteMenuFileCopyAsCurl);
            _menuFileCreateTestFromCurlCommand = new DelegateCommand(ExecuteMenuFileCreateTestFromCurl);
            _menuFileExportAsHarCommand = new DelegateCommand(ExecuteMenuFileExportAsHar);
            _menuFileImportFromHarCommand = new DelegateCommand(ExecuteMenuFileImportFromHar);
            _menuViewHeadersCommand = new DelegateCommand(ExecuteMenuViewHeaders);
            _menuViewQueryParamsCommand = new DelegateCommand(ExecuteMenuViewQueryParams);
            _menuViewTestExplorerCommand = new DelegateCommand(ExecuteMenuViewTestExplorer);
            _menuViewVariablesCommand = new DelegateCommand(ExecuteMenuViewVariables);
            _menuToolsHMACCommand = new DelegateCommand(ExecuteMenuToolsHMAC);
            _menuToolsMockApiServerCommand = new DelegateCommand(ExecuteMenuToolsMockApiServer);

            // Forward the mock API service's IsRunning changes as a binding-friendly property change on the shell.
            _mockApiServerService.PropertyChanged += MockApiServerService_PropertyChanged;

            _popOutService = popOutService;
            _logViewModel = logViewModel;

            // Subscribe to TestSuite dirty state changes to update window title
            if (_testSuite is INotifyPropertyChanged notifyPropertyChanged)
            {
                // Only IsDirty changes are handled. The title is rebuilt from
                // Settings.Default.LastFile, not from a stored path, which is why the save and
                // load commands set LastFile before they await.
                notifyPropertyChanged.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(_testSuite.IsDirty))
                    {
                        UpdateWindowTitle(Settings.Default.LastFile);
                    }
                };
            }

            // Load the last saved file on startup
            _ = LoadLastFileAsync();
        }

        /// <summary>
        /// Replaces any earlier callback; ExecuteMenuHelpCheckForUpdates invokes whichever delegate
        /// is stored at the moment of the click.
        /// </summary>
        public void SetCheckForUpdatesCallback(Action callback)
        {
            _checkForUpdatesCallback = callback;
        }

        /// <summary>
        /// Moves MainRegion to the view after the current one in NavigationOrder.Views, wrapping
        /// around at the end. With five views and the current view at index 4, nextIndex = (4 + 1)
        /// % 5 = 0, so the first view opens.
        /// </summary>
        private void CycleView()
        {
            var mainRegion = _regionManager.Regions["MainRegion"];
            if (mainRegion == null)
            {
                return;
            }

            var navService = mainRegion.NavigationService;
            // Before any navigation CurrentEntry is null, so the URI is null and IndexOf below
            // cannot find it.
            var currentUri = navService.Journal.CurrentEntry?.Uri.OriginalString;
            // IndexOf uses string equality, so the journal's original URI string must exactly
            // match an entry in the list to count as found.
            var index = Array.IndexOf(NavigationOrder.Views, currentUri);
            if (index < 0)
            {
                // An unknown or missing current view is treated as index 0, so the cycle moves to
                // the second view in the list, not the first.
                index = 0;
            }
            var nextIndex = (index + 1) % NavigationOrder.Views.Length;
            var nextView = NavigationOrder.Views[nextIndex];
            navService.RequestNavigate(nextView);
        }

        /// <summary>
        /// Loads the last saved .api file on application startup.
        /// </summary>
        private async Task LoadLastFileAsync()
        {
            try
            {
                var lastFile = Settings.Default.LastFile;
                if (!string.IsNullOrEmpty(lastFile) && File.Exists(lastFile))
                {
                    await _testSuite.LoadAsync(lastFile);
                    UpdateWindowTitle(lastFile);
                }
            }
            catch (Exception ex)
            {
                // Shows the full exception text, including the stack trace, under the cannot-load
                // title.
                MessageBox.Show(ex.ToString(), _cannotLoadFileTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the title from application resources. The fixed English text is used when there is
        /// no current Application or the resource is not a string.
        /// </summary>
        private static string ExceptionNavigationTitle => Application.Current?.FindResource("ExceptionNavigation") as string ?? "Navigation Exception";

        /// <summary>
        /// Shared pattern of the navigation commands. Without an Application dispatcher it shows an
        /// error box. Otherwise the navigation runs synchronously on the UI thread through Invoke,
        /// and failures inside or around the Invoke call are both shown as message boxes instead of
        /// propagating.
        /// </summary>
        private void ExecuteMenuViewHeaders()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // When the caller is already on the UI thread, Dispatcher.Invoke runs the delegate
                // directly; from another thread it blocks until the UI thread has run it.
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The view name must match a view registered for region navigation.
                        _regionManager.RequestNavigate("MainRegion", "Headers");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same dispatcher-and-report pattern as the Headers command, targeting the TestExplorer
        /// view.
        /// </summary>
        private void ExecuteMenuViewTestExplorer()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "TestExplorer");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the Authorization view.
        /// </summary>
        private void ExecuteMenuViewAuthorization()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "Authorization");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the Assertions view.
        /// </summary>
        private void ExecuteMenuViewAssertions()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "Assertions");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the Variables view.
        /// </summary>
        private void ExecuteMenuViewVariables()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "Variables");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the QueryParams view.
        /// </summary>
        private void ExecuteMenuViewQueryParams()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "QueryParams");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the HMAC view.
        /// </summary>
        private void ExecuteMenuToolsHMAC()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "HMAC");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the MockApiServer view; the server's running state is
        /// exposed separately through IsMockApiServerRunning.
        /// </summary>
        private void ExecuteMenuToolsMockApiServer()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "MockApiServer");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Additional ExecuteMenu methods
        private void ExecuteMenuFileOpenWorkingFolder()
        {
            // Does nothing when no work folder is stored or the folder has since been removed;
            // otherwise Explorer opens at that folder.
            var folder = Settings.Default.WorkFolder;
            if (folder != null && Directory.Exists(folder))
            {
                Process.Start("explorer.exe", folder);
            }
        }

        /// <summary>
        /// Reads the URL, method, headers and body straight from the shared suite. A blank or
        /// whitespace URL shows an informational box and leaves the clipboard unchanged.
        /// </summary>
        private void ExecuteMenuFileCopyAsCurl()
        {
            if (string.IsNullOrWhiteSpace(_testSuite.RequestUrl))
            {
                MessageBox.Show("No request URL available.", ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var curl = BuildCurlCommand(
                _testSuite.RequestUrl,
                _testSuite.SelectedAction,
                _testSuite.Headers,
                _testSuite.RequestBody);
            // Replaces whatever was on the clipboard with the finished command string.
            Clipboard.SetText(curl);
        }

        /// <summary>
        /// Same navigation pattern as the view commands, targeting the ImportCurl view, where the
        /// curl text is entered.
        /// </summary>
        private void ExecuteMenuFileCreateTestFromCurl()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "ImportCurl");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string BuildCurlCommand(string url, HttpAction action, IReadOnlyList<(string Name, string Value)> headers, string body)
        {
            // Used for the URL, which sits in double quotes. Backslashes, quotes, $ and ` are
            // escaped, so a shell expands nothing in it; CR is dropped and LF becomes a literal \n,
            // so the command stays on one line. For example, a"b becomes a\"b.
            string EscapeForDoubleQuotes(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`").Replace("\r", string.Empty).Replace("\n", "\\n");
            // Inside single quotes a shell expands nothing, so only the quote itself is handled:
            // it closes the quote, adds an escaped quote and reopens, turning it's into it'\''s.
            // CR is dropped but LF is kept, so a multi-line body stays multi-line inside the
            // quotes.
            string EscapeForSingleQuotes(string value) => value.Replace("'", "'\\''").Replace("\r", string.Empty);

            var command = $"curl -X {action.ToString().ToUpperInvariant()} \"{EscapeForDoubleQuotes(url)}\"";
            // Records whether the caller already supplied a content type, so the JSON default
            // below is not added a second time.
            var hasContentType = false;

            foreach (var (name, value) in headers)
            {
                // A header with a blank name is skipped together with its value.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Header names are compared without regard to case, so Content-Type and
                // CONTENT-TYPE both count.
                if (string.Equals(name, "content-type", StringComparison.OrdinalIgnoreCase))
                {
                    hasContentType = true;
                }

                // A null header value is written as an empty value after the colon.
                command += $" --header '{EscapeForSingleQuotes(name)}: {EscapeForSingleQuotes(value ?? string.Empty)}'";
            }

            // A body is sent only for methods other than GET, DELETE, HEAD and OPTIONS, and a
            // whitespace-only body is left out entirely.
            if (!string.IsNullOrWhiteSpace(body)
                && action != HttpAction.GET
                && action != HttpAction.DELETE
                && action != HttpAction.HEAD
                && action != HttpAction.OPTIONS)
            {
                if (!hasContentType)
                {
                    // With no content-type header from the suite, the body is declared as JSON.
                    command += " --header 'content-type: application/json'";
                }

                command += " --data '" + EscapeForSingleQuotes(body) + "'";
            }

            return command;
        }

        /// <summary>
        /// Started from ExecuteMenuFileOpenFolder without being awaited, so a failed refresh is
        /// only logged and never reaches the user.
        /// </summary>
        private async Task RefreshTestExplorerAsync()
        {
            try
            {
                await _testExplorerRefresher.RefreshTestsAsync();
            }
            catch (Exception ex)
            {
                log.Error("Failed to refresh TestExplorer after opening working folder.", ex);
            }
        }

        /// <summary>
        /// Ignores every other property of the service; only IsRunning is forwarded, under the
        /// shell's own property name.
        /// </summary>
        private void MockApiServerService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_mockApiServerService.IsRunning))
            {
                RaisePropertyChanged(nameof(IsMockApiServerRunning));
            }
        }

        /// <summary>
        /// On a successful load with data, every existing key is set to null and then each loaded
        /// pair is written. On failure or null Data, the existing keys are only set to null. ToList
        /// takes a copy of the keys first, because SetValue may change Raw while it is being
        /// enumerated.
        /// </summary>
        private void ReloadCredentials()
        {
            var result = _credentialsLoader.Load();
            if (result.Success && result.Data != null)
            {
                // Clear existing credentials before loading new ones
                foreach (var key in _credentials.Raw.Keys.ToList())
                {
                    _credentials.SetValue(key, null);
                }
                foreach (var (key, value) in result.Data)
                {
                    _credentials.SetValue(key, value);
                }
            }
            else
            {
                // Clear all credentials when no credentials file is loaded
                foreach (var key in _credentials.Raw.Keys.ToList())
                {
                    _credentials.SetValue(key, null);
                }
            }
        }

        private void ExecuteMenuFileExit()
        {
            // The null-conditional call does nothing when there is no current Application.
            Application.Current?.Shutdown();
        }

        /// <summary>
        /// Cancelling the folder dialog changes nothing. Otherwise the folder is saved in settings,
        /// becomes the process working directory, credentials are reloaded from it, and the test
        /// explorer refresh starts without being awaited.
        /// </summary>
        private void ExecuteMenuFileOpenFolder()
        {
            var chosenFolder = BrowseFolder();
            if (chosenFolder != null)
            {
                Settings.Default.WorkFolder = chosenFolder;
                Settings.Default.Save();
                log.Info("Set work folder to: " + chosenFolder);
                // Changes the current directory for the whole process, so relative paths used
                // elsewhere resolve against the chosen folder from now on.
                System.IO.Directory.SetCurrentDirectory(chosenFolder);

                // Reload credentials from the new working folder
                ReloadCredentials();
                _ = RefreshTestExplorerAsync();
            }
        }

        /// <summary>
        /// Always asks for a path, even when LastFile is already set; .api is appended when the
        /// user types no extension, and overwriting an existing file needs confirmation.
        /// </summary>
        private async void ExecuteMenuFileSaveTest()
        {
            var dialog = new VistaSaveFileDialog
            {
                Title = Strings.ShellViewModelSaveFileDialogTitle,
                Filter = Strings.ShellViewModelFileDialogApiFileFilter,
                DefaultExt = ".api",
                AddExtension = true,
                OverwritePrompt = true
            };

            var result = dialog.ShowDialog();
            // Cancelling returns before LastFile is touched, so the title and the stored file stay
            // as they were.
            if (result != true) return;

            // LastFile is stored before the save runs, so dirty-state title updates during the
            // save already use the new name. A failed save puts the previous name back.
            var previousFile = Settings.Default.LastFile;
            Settings.Default.LastFile = dialog.FileName;
            try
            {
                await _testSuite.SaveAsync(dialog.FileName);
            }
            catch (Exception ex)
            {
                Settings.Default.LastFile = previousFile;
                log.Error("Saving the test failed.", ex);
                MessageBox.Show(ex.Message, Strings.ShellSaveFailedTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Runs only after a successful save, so the title shows the new file name with the
            // suite's current dirty state.
            UpdateWindowTitle(dialog.FileName);
        }

        /// <summary>
        /// Asks about unsaved changes before showing the file dialog; declining or cancelling that
        /// prompt ends the command with nothing loaded.
        /// </summary>
        private async void ExecuteMenuFileLoadTest()
        {
            if (!await ConfirmReplaceCurrentTestAsync())
            {
                return;
            }

            var dialog = new VistaOpenFileDialog
            {
                Title = Strings.ShellViewModelOpenFileDialogTitle,
                Filter = Strings.ShellViewModelFileDialogApiFileFilter,
                DefaultExt = ".api",
                Multiselect = false
            };

            var result = dialog.ShowDialog();
            if (result != true) return;

            // LastFile is stored before the load runs, so dirty changes raised while loading build
            // the title from the new file. A failed load puts the previous name back.
            var previousFile = Settings.Default.LastFile;
            Settings.Default.LastFile = dialog.FileName;
            try
            {
                await _testSuite.LoadAsync(dialog.FileName);
            }
            catch (Exception ex)
            {
                Settings.Default.LastFile = previousFile;
                log.Error("Loading the test failed.", ex);
                // Unlike a failed save, which shows only ex.Message, a failed load shows the full
                // exception text.
                MessageBox.Show(ex.ToString(), _cannotLoadFileTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            UpdateWindowTitle(dialog.FileName);
        }

        /// <summary>
        /// Writes the current suite, its last test context and the static RestApiClient.response
        /// into HAR JSON. Any failure in the dialog, the export or the write is shown with the
        /// export title. WriteAllText replaces an existing file, which the dialog has already
        /// confirmed.
        /// </summary>
        private void ExecuteMenuFileExportAsHar()
        {
            try
            {
                var dialog = new VistaSaveFileDialog
                {
                    Title = Strings.ShellViewModelExportHarDialogTitle,
                    Filter = Strings.ShellViewModelFileDialogHarFileFilter,
                    DefaultExt = ".har",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                var saveDialogResult = dialog.ShowDialog();
                if (saveDialogResult != true)
                {
                    return;
                }

                var har = new HarService().ExportToHarJson(
                    _testSuite,
                    _testSuite.LastTestContext,
                    RestApiClient.response);
                File.WriteAllText(dialog.FileName, har);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Strings.ShellViewModelExportHarDialogTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Confirms unsaved changes, picks a .har file, reads and parses it, replaces the suite's
        /// contents, then opens the Request view. One try block covers every step, so any failure
        /// is logged and shown with the import title.
        /// </summary>
        private async void ExecuteMenuFileImportFromHar()
        {
            try
            {
                if (!await ConfirmReplaceCurrentTestAsync())
                {
                    log.Info("HAR import canceled by user during unsaved-changes confirmation.");
                    return;
                }

                var dialog = new VistaOpenFileDialog
                {
                    Title = Strings.ShellViewModelImportHarDialogTitle,
                    Filter = Strings.ShellViewModelFileDialogHarFileFilter,
                    DefaultExt = ".har",
                    Multiselect = false
                };

                var result = dialog.ShowDialog();
                if (result != true)
                {
                    log.Info("HAR import canceled in file dialog.");
                    return;
                }

                log.Info("Starting HAR import from file: " + dialog.FileName);

                // Reads the whole file asynchronously before HarService parses it as a string.
                var json = await File.ReadAllTextAsync(dialog.FileName);
                var importResult = new HarService().ImportFromHar(json);
                ApplyHarImportToTestSuite(importResult);
                log.Info($"HAR import completed: method={importResult.Action}, url={importResult.Url}, status={importResult.Response.StatusCode}");

                // No dispatcher wrapper here: the command is started from the UI, so the awaits
                // resume on the UI thread before this navigation runs.
                _regionManager.RequestNavigate("MainRegion", "Request");
            }
            catch (Exception ex)
            {
                log.Error("HAR import failed.", ex);
                MessageBox.Show(ex.Message, Strings.ShellViewModelImportHarDialogTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the Request view, which HAR import also opens when it
        /// finishes.
        /// </summary>
        private void ExecuteMenuViewRequest()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "Request");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pops the log view back in first so it can be shown in MainRegion; this command skips the
        /// dispatcher check and calls the region manager directly.
        /// </summary>
        private void ExecuteMenuViewLog()
        {
            try
            {
                _popOutService.EnsurePoppedIn(_logViewModel);
                _regionManager.RequestNavigate("MainRegion", "LogView");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the About view.
        /// </summary>
        private void ExecuteMenuHelpAbout()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "About");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same navigation pattern, targeting the Settings view.
        /// </summary>
        private void ExecuteMenuViewSettings()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                MessageBox.Show(_uiDispatcherNotAvailableMessage, ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        _regionManager.RequestNavigate("MainRegion", "Settings");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), ExceptionNavigationTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// UseShellExecute must be true for a web address to open in the default browser; without
        /// it Process.Start tries to run the address as an executable.
        /// </summary>
        private void ExecuteMenuHelpHelp()
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://manual.example/manual.html",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Hands the work to whatever callback was registered; without one, the click has no
        /// effect.
        /// </summary>
        private void ExecuteMenuHelpCheckForUpdates()
        {
            _checkForUpdatesCallback?.Invoke();
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled or closed; callers must
        /// treat null as "no change".
        /// </summary>
        public string BrowseFolder()
        {
            var dlg = new VistaFolderBrowserDialog();
            dlg.Description = "Select a folder";
            dlg.UseDescriptionForTitle = true;
            dlg.ShowNewFolderButton = true;

            var result = dlg.ShowDialog();
            if (result != true) return null;

            return dlg.SelectedPath;
        }

        /// <summary>
        /// Returns true when the current test may be replaced. A clean suite returns true at once.
        /// Dirty with a LastFile: Yes saves to that file and continues, No discards and continues,
        /// Cancel stops. If that save throws, a second prompt asks whether to discard, and only Yes
        /// continues. Dirty without a LastFile: a Yes/No prompt where Yes discards, since there is
        /// no path to save to.
        /// </summary>
        private async Task<bool> ConfirmReplaceCurrentTestAsync()
        {
            if (!_testSuite.IsDirty)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(Settings.Default.LastFile))
            {
                var prompt = MessageBox.Show(
                    Strings.ShellUnsavedChangesMessage,
                    Strings.ShellUnsavedChangesTitle,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Yes);

                // Closing a YesNoCancel message box with its close button also returns Cancel, so
                // dismissing the prompt stops the operation.
                if (prompt == MessageBoxResult.Cancel)
                {
                    return false;
                }

                if (prompt == MessageBoxResult.Yes)
                {
                    try
                    {
                        await _testSuite.SaveAsync(Settings.Default.LastFile);
                    }
                    catch
                    {
                        var discard = MessageBox.Show(
                            Strings.ShellSaveFailedMessage,
                            Strings.ShellSaveFailedTitle,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning,
                            MessageBoxResult.No);

                        if (discard != MessageBoxResult.Yes)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            // No is preselected, so pressing Enter keeps the unsaved test.
            var discardOnly = MessageBox.Show(
                Strings.ShellUnsavedChangesMessage,
                Strings.ShellUnsavedChangesTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            return discardOnly == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Requires the concrete TestSuite and throws InvalidOperationException otherwise, which
        /// the HAR import command catches. Tests and headers are cleared before the new headers and
        /// query parameters are set. The request is then applied, and the HAR response is added as
        /// a test context so it can be shown like a recorded run.
        /// </summary>
        private void ApplyHarImportToTestSuite(HarImportResult request)
        {
            if (_testSuite is not TestSuite suite)
            {
                throw new InvalidOperationException("Expected shared TestSuite instance.");
            }

            suite.ClearTests();
            suite.ClearHeaders();
            suite.SetHeaders(request.Headers);
            suite.SetQueryParams(request.QueryParams);
            // The URL passed on is rebuilt from the HAR URL and its query parameters through
            // BuildUrlWithQueryParams; the suite's current HttpVersion is passed back unchanged.
            suite.Settings(
                TestSuite.BuildUrlWithQueryParams(request.Url, request.QueryParams),
                request.Body,
                request.Action,
                log,
                suite.HttpVersion);
            suite.AddTestContext(new TestContext
            {
                StatusCode = request.Response.StatusCode,
                ContentType = request.Response.ContentType,
                Body = request.Response.Body,
                ResponseTimeMs = request.Response.ResponseTimeMs
            });
        }

        /// <summary>
        /// A null or empty path gives "API Inspector" when clean, because TrimEnd removes the space
        /// left by an empty indicator, and "API Inspector *" when dirty. A path ending in x\a.api
        /// with a dirty suite gives "API Inspector - a.api*".
        /// </summary>
        private void UpdateWindowTitle(string filePath)
        {
            var dirtyIndicator = _testSuite.IsDirty ? "*" : "";
            if (string.IsNullOrEmpty(filePath))
            {
                WindowTitle = $"API Inspector {dirtyIndicator}".TrimEnd();
            }
            else
            {
                var fileName = Path.GetFileName(filePath);
                WindowTitle = $"API Inspector - {fileName}{dirtyIndicator}";
            }
        }
    }
}
