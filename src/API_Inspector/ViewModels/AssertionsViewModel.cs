/*
 * Keeps an editable, bindable list of response assertions in step with an engine test suite, and
 * runs them. Edits to the list, or to an item's type, option, operator or value, rebuild the
 * suite's whole test list from the view model. A change to the suite's Tests property rebuilds the
 * view list, and a flag stops that rebuild from writing back. Running resets results, pushes the
 * list, runs the suite on a background task and copies results back by position on the UI
 * dispatcher. Option suggestions and generated quick tests both come from the last response.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using API_Inspector.Properties;
using Engine;
using NetSparkleUpdater.UI.WPF.Helpers;
using Prism.Commands;
using Prism.Mvvm;

namespace API_Inspector.ViewModels;

public class AssertionsViewModel : BindableBase
{
    /// <summary>
    /// Bindable view-side copy of one engine test; Result is kept apart from the four edited fields
    /// because changing it does not trigger a suite rebuild.
    /// </summary>
    public class TestItem : BindableBase
    {
        private TestType _Type;
        private string _Option = string.Empty;
        private ComparisonOperator _Operator;

        public TestType Type
        {
            get => _Type;
            set => SetProperty(ref _Type, value);
        }

        public string Option
        {
            get => _Option;
            set => SetProperty(ref _Option, value);
        }

        public ComparisonOperator Operator
        {
            get => _Operator;
            set => SetProperty(ref _Operator, value);
        }

        /// <summary>
        /// Every operator value, exposed on each row so that row's operator picker can bind to it
        /// directly.
        /// </summary>
        public IEnumerable<ComparisonOperator> Operators =>
            Enum.GetValues<ComparisonOperator>();

        public string Value
        {
            get => _Value;
            set => SetProperty(ref _Value, value);
        }

        public enum TestResult
        {
            Passed,
            Failed,
            NotRun
        }

        private string _Value = string.Empty;
        private TestResult _Result = TestResult.NotRun;

        public TestResult Result
        {
            get => _Result;
            set => SetProperty(ref _Result, value);
        }
    }

    private readonly ITestSuite _testSuite;
    /// <summary>
    /// True only while SyncTestsFromSuite rebuilds Tests, so the collection and item handlers skip
    /// pushing those changes back into the suite.
    /// </summary>
    private bool _isSyncingFromSuite;

    public IEnumerable<ComparisonOperator> Operators =>
        Enum.GetValues<ComparisonOperator>();

    public IEnumerable<TestType> TestTypes =>
        Enum.GetValues<TestType>();

    public IReadOnlyList<string> MimeTypes { get; }

    public ICommand PopOutCommand { get; }

    public ObservableCollection<TestItem> Tests { get; set; } = [];
    /// <summary>
    /// Sorted JSON paths from the last response body, refilled whenever the suite reports a new
    /// LastTestContext.
    /// </summary>
    public ObservableCollection<string> OptionSuggestions { get; } = [];

    public AssertionsViewModel(ITestSuite testSuite, IPopOutService popOutService)
    {
        _testSuite = testSuite ?? throw new ArgumentNullException(nameof(testSuite));
        MimeTypes = LoadMimeTypes();

        RunAllTestsCommand = new DelegateCommand(OnRunAllTests);
        GenerateQuickTestsCommand = new DelegateCommand(OnGenerateQuickTests);
        PopOutCommand = new RelayCommand(() => popOutService.PopOut(this));

        // Subscribed before the first sync so items added then get their property handler, while
        // the sync flag keeps those adds from rebuilding the suite.
        Tests.CollectionChanged += OnTestsCollectionChanged;
        // Only a suite that raises change notifications keeps this list and the suggestions
        // current after construction.
        if (_testSuite is INotifyPropertyChanged notifyPropertyChanged)
        {
            notifyPropertyChanged.PropertyChanged += OnTestSuitePropertyChanged;
        }

        SyncTestsFromSuite();
        RefreshOptionSuggestions();
    }

    public DelegateCommand RunAllTestsCommand { get; }
    public DelegateCommand GenerateQuickTestsCommand { get; }

    /// <summary>
    /// A new last response refreshes the option suggestions, and a replaced test list is copied
    /// into Tests.
    /// </summary>
    private void OnTestSuitePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ITestSuite.LastTestContext))
        {
            RefreshOptionSuggestions();
        }

        if (e.PropertyName == nameof(ITestSuite.Tests))
        {
            SyncTestsFromSuite();
        }
    }

    /// <summary>
    /// Rebuilds Tests from the suite's tests, mapping types and results; engine results other than
    /// Passed and Failed become NotRun. The flag is cleared in finally so a throwing mapping cannot
    /// leave write-back switched off.
    /// </summary>
    private void SyncTestsFromSuite()
    {
        _isSyncingFromSuite = true;
        try
        {
            Tests.Clear();
            foreach (Engine.TestItem engineTest in _testSuite.Tests)
            {
                TestItem vmTest = new()
                {
                    Type = MapFromEngineTestType(engineTest.Type),
                    Option = engineTest.Option,
                    Operator = engineTest.Operator,
                    Value = engineTest.Value,
                    Result = engineTest.Result switch
                    {
                        Engine.TestItem.TestResult.Passed => TestItem.TestResult.Passed,
                        Engine.TestItem.TestResult.Failed => TestItem.TestResult.Failed,
                        _ => TestItem.TestResult.NotRun
                    }
                };
                vmTest.PropertyChanged += OnAssertionTestItemPropertyChanged;
                Tests.Add(vmTest);
            }
        }
        finally
        {
            _isSyncingFromSuite = false;
        }
    }

    /// <summary>
    /// Items listed as old are unhooked and new ones hooked, even during a sync; only changes made
    /// outside a sync then rebuild the suite.
    /// </summary>
    private void OnTestsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (TestItem oldTest in e.OldItems.OfType<TestItem>())
            {
                oldTest.PropertyChanged -= OnAssertionTestItemPropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (TestItem newTest in e.NewItems.OfType<TestItem>())
            {
                newTest.PropertyChanged += OnAssertionTestItemPropertyChanged;
            }
        }

        if (_isSyncingFromSuite)
        {
            return;
        }

        ReplaceSuiteTestsFromViewModel();
    }

    private void OnAssertionTestItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isSyncingFromSuite)
        {
            return;
        }

        // Only the four fields the engine receives trigger a rebuild, so ResetTestResults and
        // UpdateResultsAndLog can set Result without replacing the suite's tests.
        if (e.PropertyName is nameof(TestItem.Type) or nameof(TestItem.Option) or nameof(TestItem.Operator) or nameof(TestItem.Value))
        {
            ReplaceSuiteTestsFromViewModel();
        }
    }

    private void RefreshOptionSuggestions()
    {
        OptionSuggestions.Clear();

        // A missing last context or body yields no paths, leaving the list empty.
        foreach (string path in GetJsonPaths(_testSuite.LastTestContext?.Body))
        {
            OptionSuggestions.Add(path);
        }
    }

    /// <summary>
    /// Returns every property path and array-element path in the JSON, deduplicated and sorted;
    /// blank or unparsable text gives an empty list. For {"a":{"b":1},"c":[2]} the result is $.a,
    /// $.a.b, $.c, $.c[0].
    /// </summary>
    private static IEnumerable<string> GetJsonPaths(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            List<string> paths = [];
            CollectJsonPaths(document.RootElement, "$", paths);
            return paths.Distinct().OrderBy(path => path).ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Depth-first walk that adds each property path (dot plus name) and each array index path
    /// ([i]) before descending into its value. Scalars add nothing themselves, and the root "$" is
    /// never added.
    /// </summary>
    private static void CollectJsonPaths(JsonElement element, string currentPath, ICollection<string> paths)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    string propertyPath = currentPath == "$"
                        ? $"$.{property.Name}"
                        : $"{currentPath}.{property.Name}";

                    paths.Add(propertyPath);
                    CollectJsonPaths(property.Value, propertyPath, paths);
                }

                break;

            case JsonValueKind.Array:
                for (int index = 0; index < element.GetArrayLength(); index++)
                {
                    string itemPath = $"{currentPath}[{index}]";
                    paths.Add(itemPath);
                    CollectJsonPaths(element[index], itemPath, paths);
                }

                break;
        }
    }

    /// <summary>
    /// Clears the results and pushes the current list so the suite runs what is shown, then runs it
    /// off the UI thread. A failed run is logged and the results are still copied back. Invoke is
    /// used because Tests is bound to the UI and must be changed on the dispatcher thread.
    /// </summary>
    private void OnRunAllTests()
    {
        ResetTestResults();
        ReplaceSuiteTestsFromViewModel();

        Task.Run(async () =>
        {
            try
            {
                await _testSuite.RunAllAsync();
            }
            catch (Exception ex)
            {
                log.Error("Running the assertions failed.", ex);
            }
            Application.Current.Dispatcher.Invoke(UpdateResultsAndLog);
        });
    }

    private void ResetTestResults()
    {
        foreach (TestItem vmTest in Tests)
        {
            vmTest.Result = TestItem.TestResult.NotRun;
        }
    }

    /// <summary>
    /// Replaces the suite's tests with new engine items built from Tests, in the same order. The
    /// ToList snapshot lets items be removed while iterating, and the new items take no result from
    /// the view model.
    /// </summary>
    private void ReplaceSuiteTestsFromViewModel()
    {
        foreach (Engine.TestItem engineTest in _testSuite.Tests.ToList())
        {
            _testSuite.Remove(engineTest);
        }

        foreach (TestItem vmTest in Tests)
        {
            _testSuite.Add(new Engine.TestItem
            {
                Type = MapToEngineTestType(vmTest.Type),
                Operator = vmTest.Operator,
                Value = vmTest.Value,
                Option = vmTest.Option
            });
        }
    }

    /// <summary>
    /// Type values without an engine counterpart throw NotImplementedException.
    /// </summary>
    private static Engine.TestType MapToEngineTestType(TestType type)
    {
        return type switch
        {
            TestType.StatusCode => Engine.TestType.StatusCode,
            TestType.ResponseTime => Engine.TestType.ResponseTime,
            TestType.ContentType => Engine.TestType.ContentType,
            TestType.JsonPath => Engine.TestType.JsonPath,
            TestType.Variable => Engine.TestType.Variable,
            TestType.Extract => Engine.TestType.Extract,
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Unknown engine types fall back to StatusCode instead of failing, so a sync does not throw
    /// here.
    /// </summary>
    private static TestType MapFromEngineTestType(Engine.TestType type)
    {
        return type switch
        {
            Engine.TestType.StatusCode => TestType.StatusCode,
            Engine.TestType.ResponseTime => TestType.ResponseTime,
            Engine.TestType.ContentType => TestType.ContentType,
            Engine.TestType.JsonPath => TestType.JsonPath,
            Engine.TestType.Variable => TestType.Variable,
            Engine.TestType.Extract => TestType.Extract,
            _ => TestType.StatusCode
        };
    }

    /// <summary>
    /// Copies results by index, so the suite must hold one test per view item in the same order, as
    /// ReplaceSuiteTestsFromViewModel leaves it. The log then lists each view test that has an
    /// engine test with the same type name, operator and value; Option is not compared.
    /// </summary>
    private void UpdateResultsAndLog()
    {
        for (int i = 0; i < Tests.Count; i++)
        {
            TestItem vmTest = Tests[i];
            Engine.TestItem engineTest = _testSuite.Tests[i];

            vmTest.Result = engineTest.Result switch
            {
                Engine.TestItem.TestResult.Passed => TestItem.TestResult.Passed,
                Engine.TestItem.TestResult.Failed => TestItem.TestResult.Failed,
                _ => TestItem.TestResult.NotRun
            };
        }

        log.Info("Assertions:");
        foreach (var vmTest in Tests)
        {
            var engineTest = _testSuite.Tests.FirstOrDefault(t =>
                t.Type.ToString() == vmTest.Type.ToString() &&
                t.Operator == vmTest.Operator &&
                t.Value == vmTest.Value);

            if (engineTest != null)
            {
                log.Info($"{vmTest.Type.ToDisplayString()} {vmTest.Operator.ToDisplayString()} {vmTest.Value} => {vmTest.Result}");
            }
        }
    }

    /// <summary>
    /// Reads MimeTypes.txt beside the executable, one type per line. Lines are trimmed, blanks are
    /// dropped, and duplicates are removed and sorted ignoring case, so " Text/Plain " and
    /// "text/plain" give one entry. A missing or unreadable file logs a warning and gives an empty
    /// list.
    /// </summary>
    private static IReadOnlyList<string> LoadMimeTypes()
    {
        string mimeTypesPath = Path.Combine(AppContext.BaseDirectory, "MimeTypes.txt");
        if (!File.Exists(mimeTypesPath))
        {
            log.Warn("MIME types file not found: " + mimeTypesPath);
            return [];
        }

        try
        {
            return File.ReadAllLines(mimeTypesPath)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(line => line, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception exception)
        {
            log.Warn("Failed to load MIME types from " + mimeTypesPath, exception);
            return [];
        }
    }

    /// <summary>
    /// Appends starter assertions from the last response: status equals its code (200 when there is
    /// no response) and response time is at most 1000. A content type adds a Contains test on the
    /// part before any ';'.
    /// </summary>
    private void OnGenerateQuickTests()
    {
        TestContext? context = _testSuite.LastTestContext;
        List<TestItem> quickTests = [];

        int statusCode = context?.StatusCode ?? 200;
        quickTests.Add(new TestItem
        {
            Type = TestType.StatusCode,
            Operator = ComparisonOperator.Equals,
            Value = statusCode.ToString()
        });

        quickTests.Add(new TestItem
        {
            Type = TestType.ResponseTime,
            Operator = ComparisonOperator.LessThanOrEqual,
            Value = "1000"
        });

        if (!string.IsNullOrWhiteSpace(context?.ContentType))
        {
            // For "application/json; charset=utf-8" this keeps "application/json".
            string mimeType = context.ContentType.Split(';')[0].Trim();
            quickTests.Add(new TestItem
            {
                Type = TestType.ContentType,
                Operator = ComparisonOperator.Contains,
                Value = mimeType
            });
        }

        if (!string.IsNullOrWhiteSpace(context?.Body))
        {
            // An unparsable body skips only the JSON tests; the status, time and content type
            // tests are still added.
            try
            {
                using JsonDocument document = JsonDocument.Parse(context.Body);
                JsonElement root = document.RootElement;

                JsonElement objectToSample = root;
                string objectPathPrefix = "$";

                // A non-empty array root gets a count test of at least 1 on "$", and its first
                // element is sampled under "$[0]"; an empty array or scalar root adds no body
                // tests.
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                {
                    quickTests.Add(new TestItem
                    {
                        Type = TestType.JsonPath,
                        Option = "$",
                        Operator = ComparisonOperator.GreaterThanOrEqual,
                        Value = "1"
                    });

                    objectToSample = root[0];
                    objectPathPrefix = "$[0]";
                }

                // Each top-level property gets an Exists test, array values also get a count of at
                // least 0, and object values get one more level of Exists tests. For
                // {"id":1,"tags":[],"owner":{"name":"x"}} this adds $.id, $.tags, $.tags >= 0,
                // $.owner and $.owner.name.
                if (objectToSample.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty property in objectToSample.EnumerateObject())
                    {
                        string propertyPath = $"{objectPathPrefix}.{property.Name}";

                        quickTests.Add(new TestItem
                        {
                            Type = TestType.JsonPath,
                            Option = propertyPath,
                            Operator = ComparisonOperator.Exists,
                            Value = string.Empty
                        });

                        if (property.Value.ValueKind == JsonValueKind.Array)
                        {
                            quickTests.Add(new TestItem
                            {
                                Type = TestType.JsonPath,
                                Option = propertyPath,
                                Operator = ComparisonOperator.GreaterThanOrEqual,
                                Value = "0"
                            });
                        }

                        if (property.Value.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        foreach (JsonProperty nested in property.Value.EnumerateObject())
                        {
                            quickTests.Add(new TestItem
                            {
                                Type = TestType.JsonPath,
                                Option = $"{objectPathPrefix}.{property.Name}.{nested.Name}",
                                Operator = ComparisonOperator.Exists,
                                Value = string.Empty
                            });
                        }
                    }
                }
            }
            catch (JsonException)
            {
            }
        }

        // Each Add raises CollectionChanged, so the suite is rebuilt once per quick test, and the
        // new tests come after the existing ones.
        foreach (TestItem test in quickTests)
        {
            Tests.Add(test);
        }
    }

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AssertionsViewModel));
}
