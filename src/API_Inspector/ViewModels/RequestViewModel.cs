/*
 * Keeps an editable HTTP request (URL, body, method and HTTP version) in step with a shared test
 * suite, and sends it through a REST client. Edits go out to the suite through SyncSuiteSettings.
 * Suite change events come back in under the _isUpdatingFromSuite guard, so those values are not
 * written back to the suite. Send checks the URL after substituting {{name}} variables, manages
 * the Idempotency-Key header and the body hash kept on the suite, calls the client, records the
 * resulting test context on the suite and reports the outcome in the status bar. The copy, save
 * and POCO commands all read the suite's last test context.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Engine;
using PocoGeneration;
using log4net;
using Ookii.Dialogs.Wpf;

namespace API_Inspector.ViewModels
{
    /// <summary>
    /// Represents a view model for HTTP requests, managing state and actions related to request execution,
    /// status updates, and response handling.
    /// </summary>
    /// <remarks>The RequestViewModel coordinates between the UI and the underlying test suite, client, and
    /// status services. It provides bindable properties for HTTP action, request URL, body, and response, and exposes
    /// commands for sending requests and handling responses. Instances of this class are typically used in
    /// MVVM-compatible UI frameworks to drive user interaction and display request status. All property change
    /// notifications are handled via the standard INotifyPropertyChanged interface, enabling seamless two-way binding
    /// with views.</remarks>
    class RequestViewModel : BindableBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RequestViewModel));
        /// <summary>
        /// Matches {{name}} placeholders, with optional spaces inside the braces. Group 1 is the
        /// name, which may not contain braces or whitespace, so "{{ base }}" yields "base".
        /// </summary>
        private static readonly Regex VariablePattern = new(@"\{\{\s*([^{}\s]+)\s*\}\}", RegexOptions.Compiled);
        /// <summary>
        /// Methods for which the body editor is disabled; every other method enables it.
        /// </summary>
        private static readonly ISet<HttpAction> NoBodyActions = new HashSet<HttpAction>
        {
            HttpAction.GET,
            HttpAction.DELETE,
            HttpAction.TRACE,
            HttpAction.HEAD
        };

        /// <summary>
        /// Supplies the suggested extension when a response is saved. Keys are matched as prefixes
        /// of the content type, so "application/json; charset=utf-8" still maps to ".json".
        /// </summary>
        private static readonly Dictionary<string, string> ContentTypeToExtension = new()
        {
            ["application/json"] = ".json",
            ["application/xml"] = ".xml",
            ["text/plain"] = ".txt",
            ["text/html"] = ".html",
            ["image/png"] = ".png",
            ["image/jpeg"] = ".jpg",
            ["application/pdf"] = ".pdf",
            ["application/zip"] = ".zip",
            ["application/octet-stream"] = ".bin"
        };

        private readonly ITestSuite _testSuite;
        private readonly IVariableStore _variableStore;
        private ICommand _CopyResponseCommand;
        private ICommand _GeneratePocoCommand;
        private ICommand _SaveResponseCommand;
        public ICommand CopyResponseCommand => _CopyResponseCommand;
        public ICommand GeneratePocoCommand => _GeneratePocoCommand;
        public ICommand SaveResponseCommand => _SaveResponseCommand;

        public required IList<string> HttpActions { init; get; }

        public IList<string> HttpVersionOptions { get; } = Enum.GetNames(typeof(HttpVersionOption)).ToList();

        /// <summary>
        /// A real change refreshes the string mirror bound by the view. It also pushes the new
        /// settings to the suite, unless the change came from the suite.
        /// </summary>
        public HttpVersionOption SelectedHttpVersion
        {
            get => _selectedHttpVersion;
            set
            {
                if (SetProperty(ref _selectedHttpVersion, value))
                {
                    RaisePropertyChanged(nameof(SelectedHttpVersionName));
                    SyncSuiteSettings();
                }
            }
        }

        public string SelectedHttpVersionName
        {
            get => _selectedHttpVersion.ToString();
            set
            {
                // A name that is not an HttpVersionOption member is ignored and the current
                // version stays.
                if (Enum.TryParse<HttpVersionOption>(value, out var parsed))
                    SelectedHttpVersion = parsed;
            }
        }

        public HttpAction SelectedHttpAction
        {
            get => _selectedHttpAction;
            set
            {
                if (SetProperty(ref _selectedHttpAction, value))
                {
                    UpdateIsBodyEnabled();
                    RaisePropertyChanged(nameof(SelectedHttpActionName));
                    SyncSuiteSettings();
                }
            }
        }

        public string SelectedHttpActionName
        {
            get => _selectedHttpAction.ToString();
            set
            {
                // An unparseable name is ignored. A valid one goes through SelectedHttpAction so
                // that body availability and suite syncing still run.
                if (Enum.TryParse<HttpAction>(value, out var parsed))
                    SelectedHttpAction = parsed;
            }
        }

        public bool IsBodyEnabled
        {
            get => _isBodyEnabled;
            set => SetProperty(ref _isBodyEnabled, value);
        }

        private string _requestUrl = string.Empty;
        public string RequestUrl
        {
            get => _requestUrl;
            set
            {
                // The callback runs only when the value actually changed, so the Send button's
                // enabled state is rechecked against the new URL before the suite is updated.
                if (SetProperty(ref _requestUrl, value, () =>
                    {
                        SendCommand.RaiseCanExecuteChanged();
                    }))
                {
                    SyncSuiteSettings();
                }
            }
        }

        /// <summary>
        /// Must be created before RequestUrl is first set, because the RequestUrl setter calls
        /// RaiseCanExecuteChanged on it.
        /// </summary>
        public DelegateCommand<object> SendCommand { get; private set; }

        private string _requestBody = string.Empty;
        public string RequestBody
        {
            get => _requestBody;
            set
            {
                if (SetProperty(ref _requestBody, value))
                {
                    SyncSuiteSettings();
                }
            }
        }

        private string _result = string.Empty;
        public string Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        /// <summary>
        /// Set while values are being copied from the suite. SyncSuiteSettings checks it so copied
        /// values are not written back, which would make the suite repeat its own change events.
        /// </summary>
        private bool _isUpdatingFromSuite;

        private bool _isBodyEnabled;
        private HttpVersionOption _selectedHttpVersion;
        private HttpAction _selectedHttpAction;
        private readonly IRestApiClient _restApiClient;
        private readonly IStatusBarService _statusBarService;

        public RequestViewModel(
            ITestSuite testSuite,
            IRestApiClient restApiClient,
            IVariableStore variableStore,
            IStatusBarService statusBarService)
        {
            HttpActions = Enum.GetNames(typeof(HttpAction)).ToList();
            // Creating SendCommand here, before RefreshFromTestSuite assigns RequestUrl, prevents
            // a null command in the setter. A null variableStore throws ArgumentNullException; the
            // other dependencies are stored without checks.
            SendCommand = new DelegateCommand<object>(Send, CanSend);
            UpdateIsBodyEnabled();
            _testSuite = testSuite;
            _restApiClient = restApiClient;
            _variableStore = variableStore ?? throw new ArgumentNullException(nameof(variableStore));
            _statusBarService = statusBarService;
            _CopyResponseCommand = new DelegateCommand(ExecuteCopyResponse);
            _GeneratePocoCommand = new DelegateCommand(ExecuteGeneratePoco);
            _SaveResponseCommand = new DelegateCommand(SaveResponse);

            // A suite that does not raise PropertyChanged is read only once, by the
            // RefreshFromTestSuite call below.
            if (_testSuite is INotifyPropertyChanged notifyPropertyChanged)
            {
                notifyPropertyChanged.PropertyChanged += OnTestSuitePropertyChanged;
            }

            RefreshFromTestSuite();
        }

        private void ExecuteCopyResponse()
        {
            if (_testSuite.LastTestContext is not null)
            {
                // A null body copies an empty string. Without a last context, only a status
                // message is shown.
                Clipboard.SetText(_testSuite.LastTestContext.Body ?? string.Empty);
                _statusBarService.SetRequestInfo(Properties.Strings.RequestView_ResponseCopied);
            }
            else
            {
                _statusBarService.SetRequestInfo(Properties.Strings.RequestView_NoResponseToCopy);
            }
        }

        private void ExecuteGeneratePoco()
        {
            if (_testSuite.LastTestContext is not null)
            {
                var body = _testSuite.LastTestContext.Body ?? string.Empty;
                // A body prefixed with BASE64: holds binary content, so no POCO is attempted and
                // the same message as for a missing response is shown.
                if (body.StartsWith("BASE64:"))
                {
                    _statusBarService.SetRequestInfo(Properties.Strings.RequestView_NoResponseToGeneratePoco);
                    return;
                }

                // Fixed options: a root class named Root in namespace Generated, with
                // System.Text.Json attributes, nullable reference types, enum, GUID and decimal
                // detection, and plain classes without constructors.
                var options = new PocoGenerationOptions
                {
                    RootClassName = "Root",
                    PocoNamespace = "Generated",
                    UseSystemTextJsonAttributes = true,
                    UseNullableReferenceTypes = true,
                    DetectEnums = true,
                    DetectGuids = true,
                    DetectDecimals = true,
                    UseRecords = false,
                    GenerateConstructor = false
                };

                var generator = new PocoGeneratorService();
                string generatedClasses;
                try
                {
                    generatedClasses = generator.GeneratePoco(body, options);
                }
                catch (Exception ex)
                {
                    // Any generator failure, such as one on a body that is not JSON, becomes a
                    // status message and leaves the clipboard unchanged.
                    _statusBarService.SetRequestInfo(string.Format(Properties.Strings.RequestView_PocoGenError, ex.Message));
                    return;
                }

                Clipboard.SetText(generatedClasses);
                _statusBarService.SetRequestInfo(Properties.Strings.RequestView_PocoGenerated);
            }
            else
            {
                _statusBarService.SetRequestInfo(Properties.Strings.RequestView_NoResponseToGeneratePoco);
            }
        }

        private void SaveResponse()
        {
            if (_testSuite.LastTestContext is null)
                return;

            // A content type that matches no key leaves the default pair, whose null Value falls
            // back to .bin. For example, image/png gives the suggested name response.png.
            string ext = ContentTypeToExtension
                .FirstOrDefault(kvp => _testSuite.LastTestContext.ContentType.StartsWith(kvp.Key))
                .Value ?? ".bin";

            var saveFileDialog = new VistaSaveFileDialog
            {
                Title = Properties.Strings.ShellViewModelSaveFileDialogTitle,
                Filter = "All files(*.*) | *.*",
                DefaultExt = ext,
                FileName = "response" + ext,
                AddExtension = true,
                OverwritePrompt = true
            };

            // ShowDialog returns a nullable bool, so both false (cancel) and null end the method
            // without writing.
            if (saveFileDialog.ShowDialog() != true)
                return;

            string body = _testSuite.LastTestContext.Body ?? string.Empty;

            try
            {
                // Binary bodies are held as BASE64: followed by base64 text and are decoded back
                // to raw bytes. Any other body is written as UTF-8 text.
                if (body.StartsWith("BASE64:"))
                {
                    string base64 = body.Substring("BASE64:".Length);
                    byte[] bytes = Convert.FromBase64String(base64);
                    File.WriteAllBytes(saveFileDialog.FileName, bytes);
                }
                else
                {
                    File.WriteAllText(saveFileDialog.FileName, body, Encoding.UTF8);
                }

                _statusBarService.SetRequestInfo(Properties.Strings.RequestView_ResponseSaved);
            }
            catch (Exception ex)
            {
                // Invalid base64 and file errors are both reported in the status bar instead of
                // escaping the command.
                _statusBarService.SetRequestInfo(string.Format(Properties.Strings.RequestView_SaveError, ex.Message));
            }
        }

        private void OnTestSuitePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The guard is cleared in finally, so an exception in a setter cannot leave later user
            // edits unsynchronized.
            _isUpdatingFromSuite = true;
            try
            {
                switch (e.PropertyName)
                {
                    case nameof(ITestSuite.RequestUrl):
                        RequestUrl = _testSuite.RequestUrl;
                        break;

                    case nameof(ITestSuite.RequestBody):
                        RequestBody = _testSuite.RequestBody;
                        break;

                    case nameof(ITestSuite.SelectedAction):
                        // The action goes through the name property, which parses the suite's
                        // value back into an HttpAction.
                        SelectedHttpActionName = _testSuite.SelectedAction.ToString();
                        break;

                    case nameof(ITestSuite.HttpVersion):
                        SelectedHttpVersion = _testSuite.HttpVersion;
                        break;

                    case nameof(ITestSuite.LastTestContext):
                        // Shows the raw body of the new context; Send replaces it with the
                        // formatted result afterwards.
                        Result = _testSuite.LastTestContext?.Body ?? string.Empty;
                        break;
                }
            }
            finally
            {
                _isUpdatingFromSuite = false;
            }
        }

        private void RefreshFromTestSuite()
        {
            // Copies every field once, at construction. Under the guard, none of these setters
            // calls Settings on the suite, though the action setter still updates IsBodyEnabled.
            _isUpdatingFromSuite = true;
            try
            {
                RequestUrl = _testSuite.RequestUrl;
                RequestBody = _testSuite.RequestBody;
                SelectedHttpAction = _testSuite.SelectedAction;
                SelectedHttpVersion = _testSuite.HttpVersion;
                Result = _testSuite.LastTestContext?.Body ?? string.Empty;
            }
            finally
            {
                _isUpdatingFromSuite = false;
            }
        }

        /// <summary>
        /// Pushes all current fields together, so any single property change sends the full request
        /// settings along with this class's logger.
        /// </summary>
        private void SyncSuiteSettings()
        {
            if (_isUpdatingFromSuite)
                return;

            _testSuite.Settings(
                RequestUrl,
                RequestBody,
                SelectedHttpAction,
                log,
                SelectedHttpVersion);
        }

        private void UpdateIsBodyEnabled()
        {
            // For example, switching to POST enables the body and switching to HEAD disables it.
            IsBodyEnabled = !NoBodyActions.Contains(SelectedHttpAction);
        }

        /// <summary>
        /// Runs as the Send command's handler. Only the busy flag is reset in finally; exceptions
        /// from the client calls are not caught here.
        /// </summary>
        private async void Send(object? parameter)
        {
            // Tags this send's log entries with the first 8 of the 32 hex digits of a new GUID.
            LogicalThreadContext.Properties["activityid"] = Guid.NewGuid().ToString("N")[..8];
            // Variables are substituted only for validation. The unresolved RequestUrl is what the
            // suite stores and the client receives.
            var resolvedUrlForValidation = ResolveVariablesForValidation(RequestUrl);

            if (!IsValidUrl(resolvedUrlForValidation))
            {
                Result = Properties.Strings.RequestView_InvalidUrlError;
                return;
            }

            var idempotencyWarning = string.Empty;
            _statusBarService.SetRequestInfo(string.Empty);

            // The suite receives the current request before its headers are read for idempotency
            // handling below.
            _testSuite.Settings(
                RequestUrl,
                RequestBody,
                SelectedHttpAction,
                log,
                SelectedHttpVersion);

            // Idempotency handling runs only when the suite's headers contain an Idempotency-Key.
            if (TryGetIdempotencyKey(out var idempotencyKey))
            {
                if (Properties.Settings.Default.GenerateIdempotencyKeysAutomatically)
                {
                    // In automatic mode, a new GUID replaces the header value on every send. This
                    // happens before the headers are copied to the client, so the new key goes out
                    // with this request.
                    idempotencyKey = Guid.NewGuid().ToString();
                    UpsertIdempotencyKeyHeader(idempotencyKey);
                }

                var currentBodyHash = ComputeBodyHash(RequestBody ?? string.Empty);
                // Warns only in manual mode, when a previous key and hash exist, the key is
                // unchanged and the body hash differs. For example, resending key abc with an
                // edited body triggers the warning.
                if (!Properties.Settings.Default.GenerateIdempotencyKeysAutomatically &&
                    !string.IsNullOrWhiteSpace(_testSuite.LastBodyHash) &&
                    !string.IsNullOrWhiteSpace(_testSuite.LastIdempotencyKey) &&
                    !string.Equals(_testSuite.LastBodyHash, currentBodyHash, StringComparison.Ordinal) &&
                    string.Equals(_testSuite.LastIdempotencyKey, idempotencyKey, StringComparison.Ordinal))
                {
                    idempotencyWarning = Properties.Strings.RequestView_IdempotencyBodyChangedKeyReused;
                }

                // Stored on the suite for the next send's comparison.
                _testSuite.LastBodyHash = currentBodyHash;
                _testSuite.LastIdempotencyKey = idempotencyKey;
            }
            else
            {
                // Without the header, the stored pair is cleared, so a later send cannot compare
                // against a stale key.
                _testSuite.LastBodyHash = null;
                _testSuite.LastIdempotencyKey = null;
            }

            _restApiClient.SetHeaders(_testSuite.Headers);
            _restApiClient.SetHttpVersion(SelectedHttpVersion);

            _statusBarService.SetBusy(true);
            try
            {
                // TRACE uses its own client call. Its status shows only the idempotency warning,
                // if any, and no request info.
                if (SelectedHttpAction == HttpAction.TRACE)
                {
                    Result = await _restApiClient.TraceAsync(RequestUrl);
                    _testSuite.AddTestContext(_restApiClient.LastTestContext);
                    if (!string.IsNullOrWhiteSpace(idempotencyWarning))
                    {
                        _statusBarService.SetRequestInfo(idempotencyWarning);
                    }
                }
                else
                {
                    var result = await _restApiClient.CallApiAsync(
                        RequestUrl,
                        RequestBody,
                        SelectedHttpAction,
                        Properties.Settings.Default.IsPrettyJSON);

                    // The suite's context change shows the raw body, so the formatted result is
                    // set after it.
                    _testSuite.AddTestContext(_restApiClient.LastTestContext);
                    Result = result;

                    var requestInfo = BuildRequestInfo(_restApiClient.LastTestContext);
                    // Trim drops the trailing space when requestInfo is empty because there was no
                    // context.
                    var message = string.IsNullOrWhiteSpace(idempotencyWarning)
                        ? requestInfo
                        : (idempotencyWarning + " " + requestInfo).Trim();
                    _statusBarService.SetRequestInfo(message);
                }
            }
            finally
            {
                _statusBarService.SetBusy(false);
            }
        }

        /// <summary>
        /// Returns the first header whose trimmed name equals Idempotency-Key, ignoring case. A
        /// null value yields an empty key but still counts as present.
        /// </summary>
        private bool TryGetIdempotencyKey(out string key)
        {
            foreach (var (name, value) in _testSuite.Headers)
            {
                if (string.Equals(name?.Trim(), "Idempotency-Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = value ?? string.Empty;
                    return true;
                }
            }

            key = string.Empty;
            return false;
        }

        /// <summary>
        /// Works on a copy of the header list and hands it back with SetHeaders. The first matching
        /// header is replaced and its name rewritten in canonical casing; if none matches, the
        /// header is appended.
        /// </summary>
        internal void UpsertIdempotencyKeyHeader(string value)
        {
            var headers = _testSuite.Headers.ToList();
            var idx = headers.FindIndex(h =>
                string.Equals(h.Name?.Trim(), "Idempotency-Key", StringComparison.OrdinalIgnoreCase));

            if (idx >= 0)
            {
                headers[idx] = ("Idempotency-Key", value);
            }
            else
            {
                headers.Add(("Idempotency-Key", value));
            }

            _testSuite.SetHeaders(headers);
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters, which Send
        /// compares ordinally. A null body hashes as the empty string.
        /// </summary>
        private static string ComputeBodyHash(string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            var hash = System.Security.Cryptography.SHA256.HashData(bytes);
            return Convert.ToHexString(hash);
        }

        private string ResolveVariablesForValidation(string input)
        {
            // Null or blank input is returned unchanged, and IsValidUrl then rejects it.
            if (string.IsNullOrWhiteSpace(input))
                return input;

            return VariablePattern.Replace(input, match =>
            {
                var variableName = match.Groups[1].Value.Trim();
                // Unknown variables keep their original {{...}} text, so a URL that still contains
                // one is validated as written.
                return _variableStore.TryResolve(variableName, out var value)
                    ? value
                    : match.Value;
            });
        }

        /// <summary>
        /// Formats status, time and size. For example, code 404, 120 ms and a 5-character ASCII
        /// body give "404 NotFound 120 ms 5 B"; a code with no HttpStatusCode name, such as 499,
        /// appears as the number alone.
        /// </summary>
        private static string BuildRequestInfo(TestContext? context)
        {
            if (context is null)
                return string.Empty;

            var codeInfo = Enum.IsDefined(typeof(System.Net.HttpStatusCode), context.StatusCode)
                ? ((System.Net.HttpStatusCode)context.StatusCode).ToString()
                : string.Empty;

            var status = string.IsNullOrWhiteSpace(codeInfo)
                ? context.StatusCode.ToString()
                : $"{context.StatusCode} {codeInfo}";

            // Counts UTF-8 bytes of the body string as held, so a BASE64: body counts its encoded
            // text rather than the decoded bytes.
            var bodySizeInBytes = Encoding.UTF8.GetByteCount(context.Body ?? string.Empty);
            return $"{status} {context.ResponseTimeMs} ms {bodySizeInBytes} B";
        }

        public bool IsValidUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            // Only absolute http and https URIs pass; relative paths such as /users and other
            // schemes such as ftp fail.
            return Uri.TryCreate(url, UriKind.Absolute, out var parsedUri)
                   && parsedUri != null
                   && (parsedUri.Scheme == Uri.UriSchemeHttps || parsedUri.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>
        /// Enables Send for any non-blank URL; full validation happens inside Send.
        /// </summary>
        private bool CanSend(object? parameter) =>
            !string.IsNullOrWhiteSpace(RequestUrl);
    }
}
