/*
 * Builds a tree of API test files found under a work folder, runs each file's assertions against a
 * live HTTP call, and adds the pass and fail counts up into summary properties the view binds to.
 * A scan rebuilds TestExplorer as folder, file and test-case nodes. A run saves the shared editor
 * suite, reloads the file into a separate TestSuite, sends the request once per data row, and
 * evaluates the active assertions against each response. Data-driven mode is kept in step with the
 * shared ITestSuite in both directions. It applies only to the file recorded as LastFile, whose
 * JSON rows are written into the shared variable store as runtime variables before each call.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Engine;
using log4net;
using NetSparkleUpdater.UI.WPF.Helpers;
using Ookii.Dialogs.Wpf;
using Prism.Commands;
using Prism.Mvvm;

namespace API_Inspector.ViewModels;

/// <summary>
/// Exposes commands and observable state for the test explorer view and lets other components
/// trigger a rescan through ITestExplorerRefresher.
/// </summary>
internal class TestExplorerViewModel : BindableBase, ITestExplorerRefresher
{
    private static readonly ILog log = LogManager.GetLogger(typeof(TestExplorerViewModel));

    private readonly ITestRunner _testRunner;
    private readonly ITestRepository _testRepository;
    private readonly ICredentialsStore _credentialsStore;
    /// <summary>
    /// Shared with the request client: runs clear its runtime variables before each data row and
    /// again in a finally block, so row values never outlive a run.
    /// </summary>
    private readonly IVariableStore _variableStore;
    /// <summary>
    /// The suite the editor works on. Data-driven settings are forwarded to it, LoadTestCommand
    /// loads into it, and runs save it, but runs evaluate tests through their own TestSuite
    /// instances.
    /// </summary>
    private readonly ITestSuite _testSuite;

    /// <summary>
    /// These three totals are sums over file items only, recomputed by RecalculateSummary after
    /// each scan, clear or run.
    /// </summary>
    private int _totalTests;
    private int _passedTests;
    private int _failedTests;
    private bool _isDataDrivenTestsEnabled;

    public System.Windows.Input.ICommand PopOutCommand { get; }

    public int TotalTests
    {
        get => _totalTests;
        set => SetProperty(ref _totalTests, value);
    }

    public int PassedTests
    {
        get => _passedTests;
        set => SetProperty(ref _passedTests, value);
    }

    public int FailedTests
    {
        get => _failedTests;
        set => SetProperty(ref _failedTests, value);
    }

    public bool IsDataDrivenTestsEnabled
    {
        get => _isDataDrivenTestsEnabled;
        set
        {
            // SetProperty returns false when the value is unchanged, so an equal assignment does
            // not write to the suite again.
            if (!SetProperty(ref _isDataDrivenTestsEnabled, value))
            {
                return;
            }

            // The suite is the source of truth; its PropertyChanged event flows back here through
            // SyncDataDrivenStateFromSuite.
            _testSuite.IsDataDrivenTestsEnabled = value;
        }
    }

    /// <summary>
    /// Empty string means no data file is selected; a null from the suite is turned into empty when
    /// synced.
    /// </summary>
    private string _selectedDataFilePath = string.Empty;
    public string SelectedDataFilePath
    {
        get => _selectedDataFilePath;
        set
        {
            if (!SetProperty(ref _selectedDataFilePath, value))
            {
                return;
            }

            // Forwarded only on a real change, like IsDataDrivenTestsEnabled.
            _testSuite.DataDrivenSelectedFile = value;
        }
    }

    public DelegateCommand RunAllTestsCommand { get; }
    public DelegateCommand ClearTestResultsCommand { get; }
    /// <summary>
    /// Accepts either a file item, which runs every test case, or a test-case item, which runs only
    /// that case. CanUseItem decides whether the command can execute.
    /// </summary>
    public DelegateCommand<TestExplorerItem> RunTestCommand { get; }
    public DelegateCommand<TestExplorerItem> LoadTestCommand { get; }
    public DelegateCommand SelectDataFileCommand { get; }
    public DelegateCommand ClearDataFileSelectionCommand { get; }

    /// <summary>
    /// Root level of the tree. It holds folder items, file items directly in the search root, or a
    /// single placeholder item when the folder is missing or empty. In data-driven runs, test-case
    /// children get iteration children.
    /// </summary>
    public ObservableCollection<TestExplorerItem> TestExplorer { get; } = new ObservableCollection<TestExplorerItem>();

    public TestExplorerViewModel(
        ITestRunner testRunner,
        ITestRepository testRepository,
        ICredentialsStore credentialsStore,
        IVariableStore variableStore,
        ITestSuite testSuite,
        IPopOutService popOutService)
    {
        _testRunner = testRunner ?? throw new ArgumentNullException(nameof(testRunner));
        _testRepository = testRepository ?? throw new ArgumentNullException(nameof(testRepository));
        _credentialsStore = credentialsStore ?? throw new ArgumentNullException(nameof(credentialsStore));
        _variableStore = variableStore ?? throw new ArgumentNullException(nameof(variableStore));
        _testSuite = testSuite ?? throw new ArgumentNullException(nameof(testSuite));

        // The async lambdas are passed where the commands expect a void delegate, so the command
        // starts the task and does not await it.
        RunAllTestsCommand = new DelegateCommand(async () => await RunAllTestsAsync());
        ClearTestResultsCommand = new DelegateCommand(ClearTestResults);
        RunTestCommand = new DelegateCommand<TestExplorerItem>(async (item) => await RunTestAsync(item), CanUseItem);
        LoadTestCommand = new DelegateCommand<TestExplorerItem>(async (item) => await LoadTestAsync(item), CanUseItem);
        SelectDataFileCommand = new DelegateCommand(SelectDataFile);
        ClearDataFileSelectionCommand = new DelegateCommand(ClearDataFileSelection);
        // Hands this same instance to the pop-out service, so a popped-out view shares its state.
        PopOutCommand = new RelayCommand(() => popOutService.PopOut(this));
        // Runs before the event subscription, so the initial values come from the suite without
        // being written back to it.
        SyncDataDrivenStateFromSuite();

        // Only a suite that raises PropertyChanged can push later changes here. With any other
        // suite, only the values read at construction are mirrored.
        if (_testSuite is INotifyPropertyChanged notifyPropertyChanged)
        {
            notifyPropertyChanged.PropertyChanged += OnTestSuitePropertyChanged;
        }

        // Initial startup scan for .api files
        _ = PopulateTestsOnStartupAsync();
    }

    private void OnTestSuitePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to the two data-driven properties; other suite changes such as a new request
        // do not touch the explorer.
        if (e.PropertyName is nameof(ITestSuite.IsDataDrivenTestsEnabled) or nameof(ITestSuite.DataDrivenSelectedFile))
        {
            SyncDataDrivenStateFromSuite();
        }
    }

    private void SyncDataDrivenStateFromSuite()
    {
        // Writes the backing fields through SetProperty with explicit property names, so the view
        // is notified but the public setters, which would write back to the suite, are bypassed.
        SetProperty(ref _isDataDrivenTestsEnabled, _testSuite.IsDataDrivenTestsEnabled, nameof(IsDataDrivenTestsEnabled));
        SetProperty(ref _selectedDataFilePath, _testSuite.DataDrivenSelectedFile ?? string.Empty, nameof(SelectedDataFilePath));
    }

    private void SelectDataFile()
    {
        // Only one file can be picked, and JSON is offered first; LoadDataRowsAsync parses
        // whatever file is chosen as JSON.
        VistaOpenFileDialog dialog = new()
        {
            Title = "Select data file",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            DefaultExt = ".json",
            Multiselect = false
        };

        // ShowDialog returns a nullable bool; null is treated like a cancel and leaves the
        // selection as it was.
        if (dialog.ShowDialog() ?? false)
        {
            // Assigning through the property also forwards the path to the shared suite.
            SelectedDataFilePath = dialog.FileName;
        }
    }

    private void ClearDataFileSelection()
    {
        // With data-driven mode still on, an empty path makes LoadDataRowsAsync throw, which fails
        // the next data-driven run of the active file.
        SelectedDataFilePath = string.Empty;
    }

    /// <summary>
    /// A refresh is a full rescan: the tree is rebuilt and all earlier results and counts are
    /// discarded.
    /// </summary>
    public Task RefreshTestsAsync()
    {
        return PopulateTestsOnStartupAsync();
    }

    private async Task PopulateTestsOnStartupAsync()
    {
        // Clearing first drops every earlier node, so the summary computed at the end reflects
        // only freshly loaded, unrun items.
        TestExplorer.Clear();

        var searchPath = GetSearchPath();
        if (!Directory.Exists(searchPath))
        {
            // An error placeholder: FileName holds the missing path and FilePath is left unset.
            TestExplorer.Add(new TestExplorerItem
            {
                Status = TestExplorerStatus.Failed,
                FileName = searchPath,
                ErrorMessage = "Directory does not exist"
            });
            RecalculateSummary();
            return;
        }

        // Searches every subfolder, so nested .api files are shown under matching folder nodes.
        var files = Directory.GetFiles(searchPath, "*.api", SearchOption.AllDirectories);
        if (files.Length == 0)
        {
            TestExplorer.Add(new TestExplorerItem
            {
                Status = TestExplorerStatus.NotRun,
                FileName = "No .api files found"
            });
            RecalculateSummary();
            return;
        }

        foreach (var filePath in files)
        {
            var fileName = Path.GetFileName(filePath);
            // A throwaway suite used only to list test cases. It gets no variable store, unlike
            // the one used in RunTestAsync.
            var fileSuite = new TestSuite(_testRunner, _testRepository);
            // The node is added before loading, so a file that fails to parse still appears in the
            // tree with its error.
            var item = AddFileItem(searchPath, filePath, fileName);

            try
            {
                await fileSuite.LoadAsync(filePath);
                item.Status = TestExplorerStatus.NotRun;
                item.ErrorMessage = string.Empty;
                SetTestCaseItems(item, fileSuite.Tests);
                // Shows the HTTP verb the file is configured to use.
                item.HttpAction = fileSuite.SelectedAction.ToString();
            }
            catch (Exception e)
            {
                // A file that fails to load gets no test-case children, so none of its cases can
                // be run individually.
                item.Status = TestExplorerStatus.Failed;
                item.ErrorMessage = e.Message;
                item.Children.Clear();
            }
        }

        RecalculateSummary();
    }

    /// <summary>
    /// Saves first, then rescans, so every run starts from the files as they are on disk, with the
    /// editor's unsaved state written out and all counts reset.
    /// </summary>
    private async Task RunAllTestsAsync()
    {
        await SaveCurrentSuiteFileIfAvailableAsync();
        await PopulateTestsOnStartupAsync();

        // The snapshot with ToList is needed: RunTestAsync replaces each file's children, and
        // changing an ObservableCollection while the lazy tree enumeration walks it would throw.
        var fileItems = EnumerateFileItems().ToList();
        foreach (var item in fileItems)
        {
            await RunTestAsync(item);
        }
    }

    /// <summary>
    /// Resets statuses and counts on file, test-case and iteration items but keeps the tree
    /// structure, including any iteration children from an earlier data-driven run.
    /// </summary>
    private void ClearTestResults()
    {
        foreach (var item in EnumerateAllItems())
        {
            if (item.IsFolder)
            {
                continue;
            }

            item.Status = TestExplorerStatus.NotRun;
            item.ErrorMessage = string.Empty;
            item.TotalTestCount = 0;
            item.PassedTestCount = 0;
            item.FailedTestCount = 0;
        }

        RecalculateSummary();
    }

    private async Task RunTestAsync(TestExplorerItem? item)
    {
        // Null items, folders, and items without a file path or valid test index are ignored.
        if (!CanUseItem(item))
        {
            return;
        }

        // Writes the shared suite to the LastFile path, so when that file is reloaded below, the
        // run sees what the editor shows.
        await SaveCurrentSuiteFileIfAvailableAsync();

        // -1 means "all test cases of the file"; a test-case item narrows the run to its own
        // index.
        var selectedTestIndex = item!.IsTestCase ? item.TestIndex : -1;
        // A test case is run through its parent file item, found again by path. If a rescan
        // removed that item, nothing runs.
        var fileItem = item.IsTestCase ? FindFileItemByPath(item.FilePath) : item;
        if (fileItem is null)
        {
            return;
        }

        // Data-driven iteration happens only when the mode is on and this file is the one loaded
        // in the editor; any other file runs once without row variables.
        var isDataDrivenForFile = IsDataDrivenTargetFile(fileItem.FilePath);
        if (isDataDrivenForFile)
        {
            log.Info($"Data-driven run started for file '{fileItem.FilePath}'. Selected data file: '{SelectedDataFilePath}'.");
        }

        // Only this file's counts are reset; other files keep their results, and the summary is
        // recomputed from all of them at the end.
        fileItem.Status = TestExplorerStatus.NotRun;
        fileItem.ErrorMessage = string.Empty;
        fileItem.TotalTestCount = 0;
        fileItem.PassedTestCount = 0;
        fileItem.FailedTestCount = 0;

        // Tests run against a fresh suite loaded from disk, not the shared editor suite.
        TestSuite fileSuite = new(_testRunner, _testRepository, _variableStore);
        var fileFailed = false;
        var fileError = string.Empty;

        try
        {
            await fileSuite.LoadAsync(fileItem.FilePath);
            // Rebuilding the children drops earlier statuses and iteration nodes and aligns child
            // positions with the freshly loaded test indexes.
            SetTestCaseItems(fileItem, fileSuite.Tests);
            fileItem.HttpAction = fileSuite.SelectedAction.ToString();

            // Without a URL there is nothing to call. The return inside try still runs the finally
            // block, and the file's counts stay at zero.
            if (string.IsNullOrWhiteSpace(fileSuite.RequestUrl))
            {
                fileFailed = true;
                fileError = "No request URL found";
                MarkAllTestCases(fileItem, TestExplorerStatus.Failed, fileError);
                UpdateItem(fileItem, TestExplorerStatus.Failed, fileError);
                RecalculateSummary();
                return;
            }

            var requestUsesVariables = SuiteRequestUsesVariables(fileSuite);

            // Example: with 4 tests, selected index 2 gives [2], selected index 5 gives [], and -1
            // gives [0, 1, 2, 3].
            var activeIndexes = GetActiveTestIndexes(fileSuite.Tests.Count, selectedTestIndex);
            // A file with no assertions can still be run data-driven when its request has
            // placeholders: each row's call is then the unit that passes or fails.
            var requestOnlyDataDrivenRun = isDataDrivenForFile &&
                                           requestUsesVariables &&
                                           selectedTestIndex < 0 &&
                                           fileSuite.Tests.Count == 0;

            // Nothing to evaluate: the method returns before any status update or summary
            // recalculation, so the file keeps the NotRun status set above.
            if (activeIndexes.Count == 0 && !requestOnlyDataDrivenRun)
            {
                return;
            }

            if (requestOnlyDataDrivenRun)
            {
                log.Info("Data-driven request-only run detected (no assertions in file). Requests will still execute for each data row.");
            }

            // A whole-file data-driven run needs placeholders in the request; without them it
            // stops with a warning rather than running the rows.
            if (isDataDrivenForFile && selectedTestIndex < 0 && !requestUsesVariables)
            {
                UpdateItem(fileItem, TestExplorerStatus.Warning, "Select a test case to run data-driven test iterations.");
                RecalculateSummary();
                return;
            }

            // The same guard for a single case: it needs placeholders in its own value or option,
            // or in the request. Both the case and its file show the warning.
            if (isDataDrivenForFile && selectedTestIndex >= 0 &&
                !TestUsesVariables(fileSuite.Tests[selectedTestIndex]) &&
                !requestUsesVariables)
            {
                UpdateItem(
                    selectedTestIndex < fileItem.Children.Count ? fileItem.Children[selectedTestIndex] : null,
                    TestExplorerStatus.Warning,
                    "Selected test case does not use variables.");
                UpdateItem(fileItem, TestExplorerStatus.Warning, "Selected test case does not use variables.");
                RecalculateSummary();
                return;
            }

            if (isDataDrivenForFile && selectedTestIndex < 0 && requestUsesVariables)
            {
                // File-level data-driven run should iterate all test cases, even non-variable ones.
                activeIndexes = Enumerable.Range(0, fileSuite.Tests.Count).ToList();
            }

            // Outside data-driven mode, a single empty, case-insensitive row makes the loop below
            // run exactly once with no row variables.
            var dataRows = isDataDrivenForFile
                ? await LoadDataRowsAsync()
                : new List<Dictionary<string, string>> { new(StringComparer.OrdinalIgnoreCase) };

            if (isDataDrivenForFile)
            {
                log.Info($"Data-driven rows loaded: {dataRows.Count}.");
            }

            // Iteration nodes are shown only in data-driven runs; otherwise results appear on the
            // test-case nodes alone.
            var showIterationChildren = isDataDrivenForFile;
            if (showIterationChildren)
            {
                // Example: 3 test cases, active index 1 and 2 rows give test case 1 the children
                // "Iteration 1" and "Iteration 2", and the other cases none.
                SetIterationItems(fileItem, dataRows.Count, activeIndexes);
            }

            if (requestOnlyDataDrivenRun)
            {
                // A request-only run counts one test per row; the loop below then adds one pass or
                // failure per row.
                fileItem.TotalTestCount = dataRows.Count;
            }

            // A test case fails if any row fails it; only the first error message for each case is
            // kept.
            var testCaseFailed = new bool[fileSuite.Tests.Count];
            var testCaseErrors = new string[fileSuite.Tests.Count];

            // One client serves every row, and the file's headers are set on it once, before the
            // loop.
            RestApiClient apiClient = new(_credentialsStore, _variableStore);
            apiClient.SetHeaders(fileSuite.Headers);

            for (var rowIndex = 0; rowIndex < dataRows.Count; rowIndex++)
            {
                var rowVariables = dataRows[rowIndex];
                // Clearing before each row stops a variable from an earlier row from remaining
                // when the next row lacks that key.
                _variableStore.ClearRuntime();
                SetRowRuntimeVariables(rowVariables);

                if (isDataDrivenForFile)
                {
                    // The resolved URL is used only for this log line; the call below receives
                    // fileSuite.RequestUrl as stored.
                    var resolvedUrl = ResolveVariablesForLog(fileSuite.RequestUrl);
                    // Only the variable names are logged, sorted, not their values.
                    var variableSummary = string.Join(", ", rowVariables.Keys.OrderBy(k => k));
                    log.Info($"Data-driven iteration {rowIndex + 1}/{dataRows.Count}. URL: {resolvedUrl}. Variables: {variableSummary}");
                }

                // Create a fresh HttpContent for each request to avoid re-using disposed content.
                TestContext response;
                using (StringContent content = new(fileSuite.RequestBody ?? string.Empty, Encoding.UTF8, "application/json"))
                {
                    try
                    {
                        // A single call per row; every active assertion for that row is checked
                        // against this one response.
                        response = await apiClient.CallApiForTestAsync(fileSuite.RequestUrl, content, fileSuite.SelectedAction);
                    }
                    catch (Exception e)
                    {
                        fileFailed = true;
                        var apiError = $"Iteration {rowIndex + 1} API call failed: {e.Message}";
                        // The file's message keeps the first error of the run, whether it came
                        // from a call or an assertion.
                        if (string.IsNullOrWhiteSpace(fileError))
                        {
                            fileError = apiError;
                        }

                        if (requestOnlyDataDrivenRun)
                        {
                            fileItem.FailedTestCount++;
                        }

                        // A failed call counts as one failure per active test case for this row.
                        // A request-only run counted its iteration above, as its total already
                        // holds one per row. For example, three active cases over two rows with
                        // both calls failing add six to the total and failed counts.
                        var apiFailureCount = activeIndexes.Count;
                        fileItem.TotalTestCount += apiFailureCount;
                        fileItem.FailedTestCount += apiFailureCount;

                        foreach (var idx in activeIndexes)
                        {
                            testCaseFailed[idx] = true;
                            if (string.IsNullOrWhiteSpace(testCaseErrors[idx]))
                            {
                                testCaseErrors[idx] = apiError;
                            }

                            if (showIterationChildren)
                            {
                                UpdateItem(GetIterationItem(fileItem, idx, rowIndex), TestExplorerStatus.Failed, apiError);
                            }
                        }

                        // Skips assertion evaluation for this row, since there is no response to
                        // check.
                        continue;
                    }

                    // A request-only iteration passes when its call gets a response.
                    if (requestOnlyDataDrivenRun)
                    {
                        fileItem.PassedTestCount++;
                    }

                    foreach (var testIndex in activeIndexes)
                    {
                        var test = fileSuite.Tests[testIndex];
                        fileItem.TotalTestCount++;

                        try
                        {
                            // Any result other than Passed counts as a failure.
                            var result = _testRunner.Run(test, response);
                            if (result == TestItem.TestResult.Passed)
                            {
                                fileItem.PassedTestCount++;
                                if (showIterationChildren)
                                {
                                    UpdateItem(GetIterationItem(fileItem, testIndex, rowIndex), TestExplorerStatus.Passed, string.Empty);
                                }
                            }
                            else
                            {
                                fileItem.FailedTestCount++;
                                fileFailed = true;
                                // The message names the failing row by its 1-based number and
                                // shows the assertion's type, operator and expected value.
                                var error = $"Iteration {rowIndex + 1} failed: {test.Type} {test.Operator} {test.Value}";
                                if (string.IsNullOrWhiteSpace(fileError))
                                {
                                    fileError = error;
                                }

                                testCaseFailed[testIndex] = true;
                                if (string.IsNullOrWhiteSpace(testCaseErrors[testIndex]))
                                {
                                    testCaseErrors[testIndex] = error;
                                }

                                if (showIterationChildren)
                                {
                                    UpdateItem(GetIterationItem(fileItem, testIndex, rowIndex), TestExplorerStatus.Failed, error);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            fileItem.FailedTestCount++;
                            fileFailed = true;
                            var error = $"Iteration {rowIndex + 1} error: {e.Message}";
                            if (string.IsNullOrWhiteSpace(fileError))
                            {
                                fileError = error;
                            }

                            testCaseFailed[testIndex] = true;
                            if (string.IsNullOrWhiteSpace(testCaseErrors[testIndex]))
                            {
                                testCaseErrors[testIndex] = error;
                            }

                            if (showIterationChildren)
                            {
                                UpdateItem(GetIterationItem(fileItem, testIndex, rowIndex), TestExplorerStatus.Failed, error);
                            }
                        }
                    }
                }
            }

            // Rolls row results up to each active case. Example: a case that passed row 1 and
            // failed row 2 ends as Failed with the row 2 message. Inactive cases keep the NotRun
            // status from SetTestCaseItems.
            foreach (var idx in activeIndexes)
            {
                UpdateItem(
                    idx < fileItem.Children.Count ? fileItem.Children[idx] : null,
                    testCaseFailed[idx] ? TestExplorerStatus.Failed : TestExplorerStatus.Passed,
                    testCaseErrors[idx]);
            }
        }
        catch (Exception e)
        {
                fileFailed = true;
                fileError = e.Message;
                fileItem.TotalTestCount = Math.Max(fileItem.TotalTestCount, 1);
                fileItem.FailedTestCount = Math.Max(fileItem.FailedTestCount, 1);
                MarkAllTestCases(fileItem, TestExplorerStatus.Failed, fileError);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so row variables never stay in
            // the shared store after a run.
            _variableStore.ClearRuntime();
        }

        UpdateItem(fileItem, fileFailed ? TestExplorerStatus.Failed : TestExplorerStatus.Passed, fileError);
        RecalculateSummary();
    }

    private async Task<IReadOnlyList<Dictionary<string, string>>> LoadDataRowsAsync()
    {
        // The caller only reaches this method in data-driven mode; this branch yields the same
        // single empty row used for normal runs.
        if (!IsDataDrivenTestsEnabled)
        {
            return new List<Dictionary<string, string>> { new(StringComparer.OrdinalIgnoreCase) };
        }

        if (string.IsNullOrWhiteSpace(SelectedDataFilePath))
        {
            throw new InvalidOperationException("Data-driven tests enabled but no data file selected.");
        }

        if (!File.Exists(SelectedDataFilePath))
        {
            throw new FileNotFoundException("Data file was not found.", SelectedDataFilePath);
        }

        var content = await File.ReadAllTextAsync(SelectedDataFilePath);
        // The document is disposed at the end of this method, so FlattenObject turns every value
        // into a string before then. A JSON syntax error propagates to RunTestAsync's catch.
        using var document = JsonDocument.Parse(content);
        var rows = new List<Dictionary<string, string>>();

        // Accepted shapes: {"id":1} gives one row; [{"id":1},{"id":2}] gives two rows. A top-level
        // string or number, or an array containing a non-object, throws.
        switch (document.RootElement.ValueKind)
        {
            case JsonValueKind.Object:
                rows.Add(FlattenObject(document.RootElement));
                break;
            case JsonValueKind.Array:
                foreach (var item in document.RootElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        throw new InvalidOperationException("Data file must contain an array of JSON objects.");
                    }

                    rows.Add(FlattenObject(item));
                }

                break;
            default:
                throw new InvalidOperationException("Data file must contain either a JSON object or an array of objects.");
        }

        // An empty array [] passes the shape check but is rejected here.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("Data file does not contain any data rows.");
        }

        return rows;
    }

    /// <summary>
    /// Each key becomes a runtime variable; ClearRuntime in the caller removes them again between
    /// rows.
    /// </summary>
    private void SetRowRuntimeVariables(IReadOnlyDictionary<string, string> rowVariables)
    {
        foreach (var kvp in rowVariables)
        {
            _variableStore.SetRuntime(kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Matches a placeholder in double braces with optional inner spaces and a name without braces
    /// or whitespace: "{{ userId }}" matches, "{{user id}}" does not. Detection and log resolution
    /// both use it.
    /// </summary>
    private static readonly Regex VariablePattern = new(@"\{\{\s*[^{}\s]+\s*\}\}", RegexOptions.Compiled);

    private string ResolveVariablesForLog(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return input;
        }

        // Placeholders the store cannot resolve are left in the text unchanged.
        return VariablePattern.Replace(input, match =>
        {
            // Removes two braces from each end and trims the rest, so "{{ id }}" becomes "id".
            var key = match.Value[2..^2].Trim();
            return _variableStore.TryResolve(key, out var value) ? value : match.Value;
        });
    }

    /// <summary>
    /// Example: {"user":{"id":5,"tags":["a"]}} gives the keys user.id with value 5 and user.tags
    /// with value ["a"]. Keys are case-insensitive, so a later key differing only in case
    /// overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> FlattenObject(JsonElement element)
    {
        var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            FlattenValue(property.Name, property.Value, output);
        }

        return output;
    }

    private static void FlattenValue(string key, JsonElement value, Dictionary<string, string> output)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var nested in value.EnumerateObject())
                {
                    // Nested objects are flattened recursively, joined with dots at every level.
                    FlattenValue($"{key}.{nested.Name}", nested.Value, output);
                }

                break;
            case JsonValueKind.Array:
                // Arrays are not expanded; the whole array is stored as its raw JSON text.
                output[key] = value.GetRawText();
                break;
            case JsonValueKind.String:
                // Strings are stored unquoted, unlike arrays, numbers and booleans.
                output[key] = value.GetString() ?? string.Empty;
                break;
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                // The raw text keeps the number's original spelling, so 1.50 stays "1.50" and true
                // stays "true".
                output[key] = value.GetRawText();
                break;
            case JsonValueKind.Null:
                // JSON null becomes the four-letter text "null", not an empty value.
                output[key] = "null";
                break;
            default:
                output[key] = value.ToString();
                break;
        }
    }

    /// <summary>
    /// Opens a file in the shared editor suite and stores its path as LastFile. That makes it the
    /// save target before runs and the only file that runs data-driven.
    /// </summary>
    private async Task LoadTestAsync(TestExplorerItem? item)
    {
        if (!CanUseItem(item))
        {
            return;
        }

        var selected = item!;
        // Loading a test case opens its whole file.
        if (selected.IsTestCase)
        {
            var parent = FindFileItemByPath(selected.FilePath);
            if (parent is null)
            {
                return;
            }

            selected = parent;
        }

        await _testSuite.LoadAsync(selected.FilePath);
        Properties.Settings.Default.LastFile = selected.FilePath;
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// A failed save is only logged, so the run goes on with whatever is on disk.
    /// </summary>
    private async Task SaveCurrentSuiteFileIfAvailableAsync()
    {
        var lastFile = Properties.Settings.Default.LastFile;
        if (string.IsNullOrWhiteSpace(lastFile))
        {
            return;
        }

        try
        {
            await _testSuite.SaveAsync(lastFile);
        }
        catch (Exception e)
        {
            log.Warn($"Failed to save current test file '{lastFile}' before Test Explorer run.", e);
        }
    }

    /// <summary>
    /// The WorkFolder setting wins when set; otherwise the process's current directory is scanned.
    /// </summary>
    private string GetSearchPath()
    {
        if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.WorkFolder))
        {
            return Properties.Settings.Default.WorkFolder;
        }

        return Directory.GetCurrentDirectory();
    }

    private static List<int> GetActiveTestIndexes(int testCount, int selectedTestIndex)
    {
        if (selectedTestIndex >= 0)
        {
            // An index beyond the list, for example a case removed from the file since the tree
            // was built, yields no active tests.
            if (selectedTestIndex >= testCount)
            {
                return new List<int>();
            }

            return new List<int> { selectedTestIndex };
        }

        return Enumerable.Range(0, testCount).ToList();
    }

    /// <summary>
    /// Compares paths ignoring case and returns the first matching file item.
    /// </summary>
    private TestExplorerItem? FindFileItemByPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        return EnumerateFileItems()
            .FirstOrDefault(f => string.Equals(f.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only the expected value and option are checked for placeholders, not the type or operator.
    /// </summary>
    private static bool TestUsesVariables(TestItem test)
    {
        return ContainsVariablePlaceholder(test.Value) || ContainsVariablePlaceholder(test.Option);
    }

    private static bool ContainsVariablePlaceholder(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && VariablePattern.IsMatch(value);
    }

    /// <summary>
    /// Rebuilds iteration nodes for every test case, so inactive cases lose those from an earlier
    /// run. A row count of zero returns without changing anything.
    /// </summary>
    private static void SetIterationItems(TestExplorerItem fileItem, int iterationCount, IReadOnlyCollection<int> activeIndexes)
    {
        if (iterationCount <= 0)
        {
            return;
        }

        fileItem.IsExpanded = true;

        for (var i = 0; i < fileItem.Children.Count; i++)
        {
            var testItem = fileItem.Children[i];
            testItem.Children.Clear();

            if (!activeIndexes.Contains(i))
            {
                continue;
            }

            testItem.IsExpanded = true;

            for (var row = 0; row < iterationCount; row++)
            {
                testItem.Children.Add(new TestExplorerItem
                {
                    FileName = $"Iteration {row + 1}",
                    Status = TestExplorerStatus.NotRun,
                    IsFolder = false,
                    IsTestCase = false,
                    IsExpanded = false
                });
            }
        }
    }

    /// <summary>
    /// TestIndex stores each case's position in the suite's Tests list; RunTestAsync uses it to
    /// pick the test and to find the child again.
    /// </summary>
    private static void SetTestCaseItems(TestExplorerItem item, IReadOnlyList<TestItem> tests)
    {
        item.Children.Clear();

        for (var i = 0; i < tests.Count; i++)
        {
            var test = tests[i];
            item.Children.Add(new TestExplorerItem
            {
                FileName = FormatTestCaseName(test),
                FilePath = item.FilePath,
                TestIndex = i,
                Status = TestExplorerStatus.NotRun,
                IsFolder = false,
                IsTestCase = true
            });
        }
    }

    /// <summary>
    /// Test cases also need a non-negative index; file items need only a path.
    /// </summary>
    private bool CanUseItem(TestExplorerItem? item)
    {
        if (item is null || item.IsFolder)
        {
            return false;
        }

        if (item.IsTestCase)
        {
            return item.TestIndex >= 0 && !string.IsNullOrWhiteSpace(item.FilePath);
        }

        return !string.IsNullOrWhiteSpace(item.FilePath);
    }

    /// <summary>
    /// Sums over file items only, so test-case and iteration items never double-count.
    /// </summary>
    private void RecalculateSummary()
    {
        TotalTests = EnumerateFileItems().Sum(item => item.TotalTestCount);
        PassedTests = EnumerateFileItems().Sum(item => item.PassedTestCount);
        FailedTests = EnumerateFileItems().Sum(item => item.FailedTestCount);
    }

    /// <summary>
    /// Example: with root "w", the file "w/a/b/x.api" gets the relative folder "a/b" and is placed
    /// under folder nodes a, then b.
    /// </summary>
    private TestExplorerItem AddFileItem(string rootPath, string filePath, string fileName)
    {
        var relativeDirectory = Path.GetRelativePath(rootPath, Path.GetDirectoryName(filePath) ?? rootPath);
        var folderCollection = EnsureFolderPath(relativeDirectory);

        // A file already in that folder, matched by path ignoring case, is reused instead of added
        // again.
        var existing = folderCollection.FirstOrDefault(item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        var created = new TestExplorerItem
        {
            FileName = fileName,
            FilePath = filePath,
            IsFolder = false
        };
        folderCollection.Add(created);
        return created;
    }

    private ObservableCollection<TestExplorerItem> EnsureFolderPath(string relativeDirectory)
    {
        // GetRelativePath returns "." for a file directly in the root, which places it at the top
        // level.
        if (string.IsNullOrWhiteSpace(relativeDirectory) || relativeDirectory == ".")
        {
            return TestExplorer;
        }

        var current = TestExplorer;
        // Both separator characters are accepted; empty segments from doubled separators are
        // skipped.
        var segments = relativeDirectory.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        foreach (var segment in segments)
        {
            if (string.IsNullOrWhiteSpace(segment))
            {
                continue;
            }

            // Folders are matched by name ignoring case, so an existing folder node is reused and
            // not duplicated.
            var folderItem = current.FirstOrDefault(item => item.IsFolder && string.Equals(item.FileName, segment, StringComparison.OrdinalIgnoreCase));
            if (folderItem is null)
            {
                folderItem = new TestExplorerItem
                {
                    FileName = segment,
                    IsFolder = true
                };
                current.Add(folderItem);
            }

            current = folderItem.Children;
        }

        return current;
    }

    /// <summary>
    /// A lazy depth-first walk that yields each item before its descendants; callers must not
    /// change the children while enumerating it.
    /// </summary>
    private IEnumerable<TestExplorerItem> EnumerateAllItems()
    {
        foreach (var item in TestExplorer)
        {
            yield return item;
            foreach (var descendant in EnumerateAllItems(item))
            {
                yield return descendant;
            }
        }
    }

    private IEnumerable<TestExplorerItem> EnumerateAllItems(TestExplorerItem parent)
    {
        foreach (var child in parent.Children)
        {
            yield return child;
            foreach (var descendant in EnumerateAllItems(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// A file item is any node that is neither a folder nor a test case and has a path.
    /// </summary>
    private IEnumerable<TestExplorerItem> EnumerateFileItems()
    {
        return EnumerateAllItems().Where(item => !item.IsFolder && !item.IsTestCase && !string.IsNullOrWhiteSpace(item.FilePath));
    }

    /// <summary>
    /// Null is ignored, so callers can pass the result of a bounds-checked lookup directly.
    /// </summary>
    private static void UpdateItem(TestExplorerItem? item, TestExplorerStatus status, string errorMessage)
    {
        if (item is null)
        {
            return;
        }

        item.Status = status;
        item.ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Touches direct children only; iteration nodes under those children keep their status.
    /// </summary>
    private static void MarkAllTestCases(TestExplorerItem item, TestExplorerStatus status, string errorMessage)
    {
        foreach (var testCase in item.Children)
        {
            if (testCase.IsFolder)
            {
                continue;
            }

            UpdateItem(testCase, status, errorMessage);
        }
    }

    /// <summary>
    /// Returns null when the test or row index is out of range, for example when no iteration nodes
    /// were created.
    /// </summary>
    private static TestExplorerItem? GetIterationItem(TestExplorerItem fileItem, int testIndex, int rowIndex)
    {
        if (testIndex < 0 || testIndex >= fileItem.Children.Count)
        {
            return null;
        }

        var testItem = fileItem.Children[testIndex];
        if (rowIndex < 0 || rowIndex >= testItem.Children.Count)
        {
            return null;
        }

        return testItem.Children[rowIndex];
    }

    private static string FormatTestCaseName(TestItem test)
    {
        return $"[{test.Type}] with operator [{test.Operator}] expecting [{test.Value}]";
    }

    /// <summary>
    /// True only when the mode is on and the path equals LastFile, ignoring case. With no LastFile
    /// set, no file runs data-driven.
    /// </summary>
    private bool IsDataDrivenTargetFile(string filePath)
    {
        if (!IsDataDrivenTestsEnabled || string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var activeFilePath = Properties.Settings.Default.LastFile;
        if (string.IsNullOrWhiteSpace(activeFilePath))
        {
            return false;
        }

        return string.Equals(filePath, activeFilePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A request uses variables when a placeholder appears in the URL, the body, any header name or
    /// value, or any query key or value.
    /// </summary>
    private static bool SuiteRequestUsesVariables(ITestSuite suite)
    {
        if (ContainsVariablePlaceholder(suite.RequestUrl) || ContainsVariablePlaceholder(suite.RequestBody))
        {
            return true;
        }

        if (suite.Headers.Any(h => ContainsVariablePlaceholder(h.Name) || ContainsVariablePlaceholder(h.Value)))
        {
            return true;
        }

        if (suite.QueryParams.Any(q => ContainsVariablePlaceholder(q.Key) || ContainsVariablePlaceholder(q.Value)))
        {
            return true;
        }

        return false;
    }
}
