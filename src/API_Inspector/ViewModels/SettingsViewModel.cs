/*
 * Backs the preferences dialog: language, auto-save, automatic idempotency keys, proxy settings
 * and the HTTP version. Initial values come from the application settings, the credentials store's
 * "proxy" entry and the test suite. Fields are assigned directly so that loading saves nothing,
 * except the language, which goes through its property. After that, each setter persists its
 * change at once, either to the application settings or to the credentials store. The HTTP version
 * stays in step with the suite through the suite's PropertyChanged event, in both directions.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Engine;
using log4net;

namespace API_Inspector.ViewModels
{
    // ViewModel for the settings (preferences) dialog.
    // Exposes Language option properties and creates the list of available application languages.
    public class SettingsViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ICredentialsStore _credentialsStore;
        private readonly ITestSuite _testSuite;
        private LanguageOption _selectedLanguage;
        private bool _autoSaveTest;
        private bool _generateIdempotencyKeysAutomatically;
        private bool _useProxy;
        private bool _useSystemProxy;
        private string _proxyUrl = string.Empty;
        private string _proxyUsername = string.Empty;
        private string _proxyPassword = string.Empty;
        /// <summary>
        /// Names of the HttpVersionOption values, offered as choices for SelectedHttpVersionName.
        /// </summary>
        public IList<string> HttpVersionOptions { get; } = System.Enum.GetNames(typeof(HttpVersionOption)).ToList();

        /// <summary>
        /// Holds the chosen version as text; the constructor replaces it with the suite's current
        /// version.
        /// </summary>
        private string _selectedHttpVersionName = HttpVersionOption.Http11.ToString();

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public SettingsViewModel(ICredentialsStore credentialsStore, ITestSuite testSuite)
        {
            _credentialsStore = credentialsStore;
            _testSuite = testSuite;

            Languages = GetLanguageOptions();
            var current = System.Threading.Thread.CurrentThread.CurrentUICulture;
            // Matches the current UI culture name ignoring case and falls back to the first
            // language; an empty language list makes First throw. Assigning through the property
            // also stores that culture in the settings and saves them.
            SelectedLanguage = Languages.FirstOrDefault(l =>
                l.CultureName.Equals(current.Name, System.StringComparison.OrdinalIgnoreCase))
                ?? Languages.First();

            _autoSaveTest = Properties.Settings.Default.AutoSaveTest;
            _generateIdempotencyKeysAutomatically =
                Properties.Settings.Default.GenerateIdempotencyKeysAutomatically;

            // A missing proxy entry yields default ProxySettings, and null strings become empty so
            // the text bindings never receive null.
            var proxy = credentialsStore.GetValue<ProxySettings>("proxy") ?? new ProxySettings();
            _useProxy = proxy.UseProxy;
            _useSystemProxy = proxy.UseSystemProxy;
            _proxyUrl = proxy.ProxyUrl ?? string.Empty;
            _proxyUsername = proxy.ProxyUsername ?? string.Empty;
            _proxyPassword = proxy.ProxyPassword ?? string.Empty;

            _selectedHttpVersionName = _testSuite.HttpVersion.ToString();
            // Subscribing lets version changes made elsewhere on the suite appear in this dialog.
            if (_testSuite is INotifyPropertyChanged testSuiteNotify)
            {
                testSuiteNotify.PropertyChanged += OnTestSuitePropertyChanged;
            }
        }

        private void OnTestSuitePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the HTTP version is tracked. The field is set directly so the setter does not
            // call Settings on the suite again.
            if (e.PropertyName == nameof(ITestSuite.HttpVersion))
            {
                _selectedHttpVersionName = _testSuite.HttpVersion.ToString();
                OnPropertyChanged(nameof(SelectedHttpVersionName));
            }
        }

        public List<LanguageOption> Languages { get; }

        public LanguageOption SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (_selectedLanguage != value)
                {
                    // Only a change is persisted: the culture name is stored and saved before the
                    // view is notified.
                    _selectedLanguage = value;
                    // persist selected culture
                    Properties.Settings.Default.SelectedCulture = value.CultureName;
                    Properties.Settings.Default.Save();
                    OnPropertyChanged(nameof(SelectedLanguage));
                }
            }
        }

        public bool AutoSaveTest
        {
            get => _autoSaveTest;
            set
            {
                if (_autoSaveTest != value)
                {
                    _autoSaveTest = value;
                    // Each change is written and saved immediately.
                    Properties.Settings.Default.AutoSaveTest = value;
                    Properties.Settings.Default.Save();
                    OnPropertyChanged(nameof(AutoSaveTest));
                }
            }
        }

        public bool GenerateIdempotencyKeysAutomatically
        {
            get => _generateIdempotencyKeysAutomatically;
            set
            {
                if (_generateIdempotencyKeysAutomatically != value)
                {
                    _generateIdempotencyKeysAutomatically = value;
                    // Saved immediately; RequestViewModel reads this setting on every send to
                    // decide whether to generate a new key.
                    Properties.Settings.Default.GenerateIdempotencyKeysAutomatically = value;
                    Properties.Settings.Default.Save();
                    OnPropertyChanged(nameof(GenerateIdempotencyKeysAutomatically));
                }
            }
        }

        public bool UseProxy
        {
            get => _useProxy;
            set
            {
                if (_useProxy != value)
                {
                    _useProxy = value;
                    OnPropertyChanged(nameof(UseProxy));
                    // Either proxy flag affects whether the custom URL fields show, so both
                    // setters notify IsProxyCustomUrlVisible.
                    OnPropertyChanged(nameof(IsProxyCustomUrlVisible));
                    SaveProxySettings();
                }
            }
        }

        public bool UseSystemProxy
        {
            get => _useSystemProxy;
            set
            {
                if (_useSystemProxy != value)
                {
                    _useSystemProxy = value;
                    OnPropertyChanged(nameof(UseSystemProxy));
                    OnPropertyChanged(nameof(IsProxyCustomUrlVisible));
                    SaveProxySettings();
                }
            }
        }

        public string ProxyUrl
        {
            get => _proxyUrl;
            set
            {
                if (_proxyUrl != value)
                {
                    _proxyUrl = value;
                    OnPropertyChanged(nameof(ProxyUrl));
                    SaveProxySettings();
                }
            }
        }

        public string ProxyUsername
        {
            get => _proxyUsername;
            set
            {
                if (_proxyUsername != value)
                {
                    _proxyUsername = value;
                    OnPropertyChanged(nameof(ProxyUsername));
                    SaveProxySettings();
                }
            }
        }

        public string ProxyPassword
        {
            get => _proxyPassword;
            set
            {
                if (_proxyPassword != value)
                {
                    _proxyPassword = value;
                    OnPropertyChanged(nameof(ProxyPassword));
                    SaveProxySettings();
                }
            }
        }

        /// <summary>
        /// True only when a proxy is used and it is not the system proxy, for example UseProxy true
        /// with UseSystemProxy false.
        /// </summary>
        public bool IsProxyCustomUrlVisible => _useProxy && !_useSystemProxy;

        /// <summary>
        /// Writes the full proxy snapshot under the proxy key on every field change, then saves the
        /// store; a null store skips saving.
        /// </summary>
        private void SaveProxySettings()
        {
            if (_credentialsStore is null)
                return;

            _credentialsStore.SetValue("proxy", new ProxySettings
            {
                UseProxy = _useProxy,
                UseSystemProxy = _useSystemProxy,
                ProxyUrl = _proxyUrl,
                ProxyUsername = _proxyUsername,
                ProxyPassword = _proxyPassword
            });
            _credentialsStore.Save();
        }

        public static List<LanguageOption> GetLanguageOptions()
        {
            // Builds one LanguageOption per culture reported by LanguageDiscovery, in the order
            // returned.
            return LanguageDiscovery.GetAvailableCultures().Select(c => new LanguageOption(c)).ToList();
        }

        public string SelectedHttpVersionName
        {
            get => _selectedHttpVersionName;
            set
            {
                // The text is stored and announced even when it does not parse; only a valid
                // HttpVersionOption name reaches the suite.
                if (_selectedHttpVersionName != value)
                {
                    _selectedHttpVersionName = value;
                    OnPropertyChanged(nameof(SelectedHttpVersionName));

                    if (System.Enum.TryParse<HttpVersionOption>(value, out var parsed))
                    {
                        // Re-sends the suite's own URL, body and action, so only the HTTP version
                        // changes.
                        _testSuite.Settings(
                            _testSuite.RequestUrl,
                            _testSuite.RequestBody,
                            _testSuite.SelectedAction,
                            LogManager.GetLogger(typeof(SettingsViewModel)),
                            parsed);
                    }
                }
            }
        }
    }
}
