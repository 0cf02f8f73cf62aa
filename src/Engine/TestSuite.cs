/*
 * Holds the editable state of one request file and keeps the views and the unsaved-changes flag in
 * step with it. Property setters and Settings go through Set, which ignores equal values and
 * otherwise raises PropertyChanged and sets IsDirty, while the list methods mark the suite dirty
 * directly. SaveAsync and LoadAsync map that state to and from an ApiTestFile when the repository
 * is a FileTestRepository, and fall back to the tests alone for any other repository. RunAllAsync
 * evaluates every test against the response last passed to AddTestContext.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using Engine.OAuth;
using log4net;

namespace Engine
{
    /// <summary>
    /// The request, headers, query parameters and tests of one *.api file. Raises PropertyChanged
    /// for the views and tracks unsaved changes in IsDirty.
    /// </summary>
    public class TestSuite : ITestSuite, INotifyPropertyChanged
    {
        private readonly ITestRunner _runner;
        private readonly ITestRepository _repository;
        private readonly IVariableStore? _variableStore;
        private ILog _log = LogManager.GetLogger(typeof(TestSuite));
        /// <summary>
        /// Private and copied by Headers, so views cannot change it except through SetHeaders or
        /// ClearHeaders, which mark the suite dirty.
        /// </summary>
        private readonly List<(string Name, string Value)> _headers = new();
        private string _requestUrl = string.Empty;
        private string _requestBody = string.Empty;
        private HttpAction _selectedAction = HttpAction.GET;
        private HttpVersionOption _httpVersion = HttpVersionOption.Auto;
        private TestContext? _lastTestContext;
        private bool _isDirty;
        private bool _isDataDrivenTestsEnabled;
        private string _dataDrivenSelectedFile = string.Empty;
        private OAuthConfig _oauthConfig = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        public TestSuite(ITestRunner runner, ITestRepository repository)
            : this(runner, repository, null)
        {
        }

        /// <summary>
        /// With a variable store, the suite's collection variables are saved and loaded with it.
        /// </summary>
        public TestSuite(ITestRunner runner, ITestRepository repository, IVariableStore? variableStore)
        {
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _variableStore = variableStore;
        }

        /// <summary>
        /// Add, Remove and direct edits of this list raise no change for Tests; only ClearTests and
        /// LoadAsync do.
        /// </summary>
        public List<TestItem> Tests { get; } = new();
        IReadOnlyList<TestItem> ITestSuite.Tests => Tests;

        /// <summary>
        /// Mutable, so the query parameter table can edit it in place.
        /// </summary>
        public List<(bool Enabled, string Key, string Value)> QueryParams { get; } = new();
        /// <summary>
        /// Edits the table makes in place on this list neither raise PropertyChanged nor set
        /// IsDirty; only SetQueryParams does both.
        /// </summary>
        IReadOnlyList<(bool Enabled, string Key, string Value)> ITestSuite.QueryParams => QueryParams;

        public string RequestUrl => _requestUrl;
        public string RequestBody => _requestBody;
        public HttpAction SelectedAction => _selectedAction;
        public HttpVersionOption HttpVersion => _httpVersion;
        public TestContext? LastTestContext => _lastTestContext;
        public IReadOnlyList<(string Name, string Value)> Headers => _headers.ToList();
        /// <summary>
        /// Plain properties: setting them raises no change and leaves IsDirty alone, even though
        /// SaveAsync writes them.
        /// </summary>
        public string? LastBodyHash { get; set; }
        public string? LastIdempotencyKey { get; set; }

        public bool IsDirty
        {
            get => _isDirty;
            // markDirty is false so that clearing the flag sticks; with it, setting IsDirty to
            // false would at once set it back to true.
            private set => Set(ref _isDirty, value, nameof(IsDirty), markDirty: false);
        }

        public bool IsDataDrivenTestsEnabled
        {
            get => _isDataDrivenTestsEnabled;
            set => Set(ref _isDataDrivenTestsEnabled, value, nameof(IsDataDrivenTestsEnabled));
        }

        public string DataDrivenSelectedFile
        {
            get => _dataDrivenSelectedFile;
            set => Set(ref _dataDrivenSelectedFile, value ?? string.Empty, nameof(DataDrivenSelectedFile));
        }

        /// <summary>
        /// Never null: setting null puts a new, empty configuration in its place.
        /// </summary>
        public OAuthConfig? OAuthConfig
        {
            get => _oauthConfig;
            set => Set(ref _oauthConfig, value ?? new OAuthConfig(), nameof(OAuthConfig));
        }

        /// <summary>
        /// A null log keeps the current one. Each field goes through Set, so only values that
        /// differ raise a change and mark the suite dirty.
        /// </summary>
        public void Settings(string url, string content, HttpAction action, ILog log, HttpVersionOption httpVersion = HttpVersionOption.Auto)
        {
            _log = log ?? _log;
            Set(ref _requestUrl, url ?? string.Empty, nameof(RequestUrl));
            Set(ref _requestBody, content ?? string.Empty, nameof(RequestBody));
            Set(ref _selectedAction, action, nameof(SelectedAction));
            Set(ref _httpVersion, httpVersion, nameof(HttpVersion));
        }

        public void SetHeaders(IEnumerable<(string Name, string Value)> headers)
        {
            _headers.Clear();
            _headers.AddRange(headers);
            IsDirty = true;
            OnPropertyChanged(nameof(Headers));
        }

        public void ClearHeaders()
        {
            _headers.Clear();
            IsDirty = true;
            OnPropertyChanged(nameof(Headers));
        }

        public void ClearTests()
        {
            Tests.Clear();
            IsDirty = true;
            OnPropertyChanged(nameof(Tests));
        }

        public void SetQueryParams(IEnumerable<(bool Enabled, string Key, string Value)> queryParams)
        {
            QueryParams.Clear();
            QueryParams.AddRange(queryParams);
            IsDirty = true;
            OnPropertyChanged(nameof(QueryParams));
        }

        public void Add(TestItem test)
        {
            Tests.Add(test);
            IsDirty = true;
        }

        public void Remove(TestItem test)
        {
            // Marks the suite dirty only when the test was in the list; removing an unknown test
            // changes nothing.
            if (Tests.Remove(test))
                IsDirty = true;
        }

        public void AddTestContext(TestContext context)
        {
            _lastTestContext = context;
            OnPropertyChanged(nameof(LastTestContext));
        }

        /// <summary>
        /// Runs every test against the last response and stores each result on its test.
        /// </summary>
        public Task RunAllAsync()
        {
            // Iterates a copy, so a change to Tests while the tests run does not break the loop.
            foreach (var test in Tests.ToList())
            {
                // The context is null before any response was added and right after LoadAsync, and
                // the runner receives it as it is.
                test.Result = _runner.Run(test, _lastTestContext);
                _log.Info($"Test [{test.Type}] {test.Option} {test.Operator} [{test.Value}]: {test.Result}");
            }

            return Task.CompletedTask;
        }

        public async Task SaveAsync(string path)
        {
            if (_repository is FileTestRepository files)
            {
                await files.SaveFileAsync(new ApiTestFile
                {
                    RequestUrl = _requestUrl,
                    RequestBody = _requestBody,
                    SelectedAction = _selectedAction,
                    HttpVersion = _httpVersion,
                    Headers = _headers.Select(h => new HeaderEntry(h.Name, h.Value)).ToList(),
                    QueryParams = QueryParams.Select(q => new QueryParamEntry(q.Enabled, q.Key, q.Value)).ToList(),
                    Tests = Tests.ToList(),
                    IsDataDrivenTestsEnabled = _isDataDrivenTestsEnabled,
                    DataDrivenSelectedFile = _dataDrivenSelectedFile,
                    OAuthConfig = _oauthConfig,
                    LastBodyHash = LastBodyHash,
                    LastIdempotencyKey = LastIdempotencyKey,
                    CollectionVariables = _variableStore?.CollectionVariables.ToDictionary() ?? new()
                }, path);
            }
            else
            {
                // A repository of tests alone keeps only the tests.
                await _repository.SaveAsync(Tests, path);
            }

            IsDirty = false;
        }

        public async Task LoadAsync(string path)
        {
            // For any other repository the file starts from ApiTestFile defaults, so the URL and
            // body become empty, the method GET, the version Auto, and the headers, parameters and
            // variables empty.
            var file = _repository is FileTestRepository files
                ? await files.LoadFileAsync(path)
                : new ApiTestFile { Tests = (await _repository.LoadAsync(path)).ToList() };

            // Settings marks the suite dirty when anything differs; the final IsDirty = false
            // undoes that.
            Settings(file.RequestUrl, file.RequestBody, file.SelectedAction, _log, file.HttpVersion);
            _headers.Clear();
            _headers.AddRange(file.Headers.Select(h => (h.Name, h.Value)));
            OnPropertyChanged(nameof(Headers));
            Tests.Clear();
            Tests.AddRange(file.Tests);
            IsDataDrivenTestsEnabled = file.IsDataDrivenTestsEnabled;
            DataDrivenSelectedFile = file.DataDrivenSelectedFile;
            // A file without an OAuth section gives null here, which the setter turns into a new,
            // empty configuration.
            OAuthConfig = file.OAuthConfig;
            LastBodyHash = file.LastBodyHash;
            LastIdempotencyKey = file.LastIdempotencyKey;
            if (_variableStore != null)
            {
                // The current collection variables are removed first, so none from a previously
                // loaded file remain beside the new ones.
                foreach (var name in _variableStore.CollectionVariables.Keys)
                    _variableStore.RemoveCollection(name);
                foreach (var (name, value) in file.CollectionVariables)
                    _variableStore.SetCollection(name, value);
            }

            // Clears the old response, so RunAllAsync cannot judge the loaded tests against a
            // reply to another file's request.
            AddTestContext(null);
            SetQueryParams(file.QueryParams.Select(q => (q.Enabled, q.Key, q.Value)));
            OnPropertyChanged(nameof(Tests));
            // Must come last, after SetQueryParams and the setters, which all mark the suite
            // dirty.
            IsDirty = false;
        }

        /// <summary>
        /// Appends the enabled, named parameters to the URL, with "&amp;" when it already has a
        /// query. Names and values are percent-encoded, but {{placeholders}} reach the client intact.
        /// </summary>
        public static string BuildUrlWithQueryParams(string baseUrl, IEnumerable<(bool Enabled, string Name, string Value)> queryParams)
        {
            var query = string.Join("&", queryParams
                .Where(q => q.Enabled && !string.IsNullOrWhiteSpace(q.Name))
                .Select(q => $"{EncodeQueryPart(q.Name)}={EncodeQueryPart(q.Value)}"));
            if (query.Length == 0)
                return baseUrl ?? string.Empty;

            return baseUrl + (baseUrl?.Contains('?') == true ? "&" : "?") + query;
        }

        /// <summary>
        /// Regex.Split with a capturing group keeps each {{...}} match at an odd index, so only the
        /// text between placeholders is escaped: "a {{b}}c" splits into "a ", "{{b}}" and "c", and
        /// becomes "a%20{{b}}c".
        /// </summary>
        internal static string EncodeQueryPart(string text) =>
            string.Concat(Regex.Split(text ?? string.Empty, @"(\{\{[^{}]*\}\})")
                .Select((part, index) => index % 2 == 1 ? part : Uri.EscapeDataString(part)));

        private void Set<T>(ref T field, T value, string propertyName, bool markDirty = true)
        {
            // The default comparer uses Equals, so an unchanged value raises nothing and leaves
            // IsDirty as it was.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            OnPropertyChanged(propertyName);
            if (markDirty)
                IsDirty = true;
        }

        private void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
