/*
 * Drives the OAuth panel: it edits the test suite's OAuthConfig, gets, refreshes and clears tokens
 * through the OAuth service, and exposes token state for display. A successful get or refresh
 * writes the new tokens and expiry into OAuthConfig, passes the access token to the REST client
 * and assigns the config back to the suite. It then raises change notices for the token
 * properties, because those are computed from OAuthConfig on each read and bindings see a change
 * only when it is announced. Failures set OAuthErrorMessage and HasOAuthError instead of
 * propagating. Commands are created lazily on first access.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Engine;
using Engine.OAuth;
using NetSparkleUpdater.UI.WPF.Helpers;
using Prism.Mvvm;

namespace API_Inspector.ViewModels
{
    /// <summary>
    /// ViewModel for the OAuth panel in the test tab
    /// </summary>
    class OAuthPanelViewModel : BindableBase
    {
        /// <summary>
        /// Held as the concrete TestSuite; the constructor rejects null and any other ITestSuite
        /// implementation alike with ArgumentNullException.
        /// </summary>
        private readonly Engine.TestSuite _testSuite;
        private readonly IOAuthService _oauthService;
        private readonly IRestApiClient _rest;
        /// <summary>
        /// The constructor replaces this default with the suite's config, and the derived
        /// properties read whichever instance is current.
        /// </summary>
        private OAuthConfig _oauthConfig = new OAuthConfig();
        private string _oauthErrorMessage = string.Empty;
        private ICommand? _getTokenCommand;
        private ICommand? _refreshTokenCommand;
        private ICommand? _clearTokenCommand;
        private bool _hasOAuthError = false;

        public OAuthPanelViewModel(ITestSuite testSuiteInterface, IOAuthService oauthService, IRestApiClient rest)
        {
            _testSuite = testSuiteInterface as Engine.TestSuite ?? throw new ArgumentNullException(nameof(testSuiteInterface));
            _oauthService = oauthService ?? throw new ArgumentNullException(nameof(oauthService));
            _rest = rest ?? throw new ArgumentNullException(nameof(rest));

            // Lists the OAuthGrantType member names as strings for the grant type picker.
            GrantTypeOptions = new ObservableCollection<string>(Enum.GetNames(typeof(OAuthGrantType)));
            OAuthConfig = _testSuite.OAuthConfig;
        }

        public OAuthConfig OAuthConfig
        {
            get => _oauthConfig;
            // Replacing the whole config raises only OAuthConfig itself; the flow and token
            // properties are not re-raised here.
            set => SetProperty(ref _oauthConfig, value);
        }

        public ObservableCollection<string> GrantTypeOptions { get; }

        public string OAuthErrorMessage
        {
            get => _oauthErrorMessage;
            set => SetProperty(ref _oauthErrorMessage, value);
        }

        public bool HasOAuthError
        {
            get => _hasOAuthError;
            set => SetProperty(ref _hasOAuthError, value);
        }

        // Token status properties
        public bool IsAuthorizationCodeFlow => OAuthConfig.GrantType == OAuthGrantType.AuthorizationCode ||
                                               OAuthConfig.GrantType == OAuthGrantType.AuthorizationCodePKCE;

        /// <summary>
        /// Like the other flow flags, this is read from the current grant type on each get.
        /// </summary>
        public bool IsDeviceCodeFlow => OAuthConfig.GrantType == OAuthGrantType.DeviceCode;

        public bool IsClientCredentialsFlow => OAuthConfig.GrantType == OAuthGrantType.ClientCredentials;

        public bool HasToken => !string.IsNullOrEmpty(OAuthConfig.CurrentAccessToken);

        /// <summary>
        /// IsTokenValid and IsTokenExpired share the IsTokenExpiringSoon(2) check, so with a token
        /// exactly one of them is true, and with no token both are false; a token inside that
        /// margin counts as expired.
        /// </summary>
        public bool IsTokenValid => HasToken && !OAuthConfig.IsTokenExpiringSoon(2);

        public bool IsTokenExpired => HasToken && OAuthConfig.IsTokenExpiringSoon(2);

        /// <summary>
        /// Needs both the config's own refresh capability and a current access token.
        /// </summary>
        public bool CanRefreshToken => OAuthConfig.CanRefreshToken && HasToken;

        public string TokenStatusMessage
        {
            get
            {
                // Expiry is tested first because an expiring token also has HasToken true and
                // would otherwise read as valid.
                if (IsTokenExpired)
                    return "Token is expired or expiring";
                if (HasToken)
                    return "Token is valid";
                return "No token obtained";
            }
        }

        public string TokenExpirationMessage
        {
            get
            {
                // Recomputed on every read, so the countdown only moves when something raises this
                // property's change notice.
                if (!HasToken) return string.Empty;
                return GetExpirationCountdownMessage();
            }
        }

        public string TokenPreview
        {
            get
            {
                if (!HasToken || OAuthConfig.CurrentAccessToken == null)
                    return "No token";
                // Shows at most the first 20 characters followed by "..."; a 12-character token is
                // shown whole with "..." after it.
                return OAuthConfig.CurrentAccessToken.Substring(0, Math.Min(20, OAuthConfig.CurrentAccessToken.Length)) + "...";
            }
        }

        public string GrantTypeDisplay => OAuthConfig.GetGrantTypeDisplayName();

        /// <summary>
        /// Gets a dynamic countdown message showing time until token expires
        /// </summary>
        private string GetExpirationCountdownMessage()
        {
            if (!HasToken)
                return string.Empty;

            var now = DateTime.UtcNow;
            // The expiry is measured against UtcNow, so the span is right when TokenExpiresAt
            // holds a UTC time; a negative span means already expired.
            var timeUntilExpiry = OAuthConfig.TokenExpiresAt - now;

            if (timeUntilExpiry.TotalSeconds < 0)
                return "Token has expired";

            // The thresholds pick the unit: 90 seconds left fails this check and gives
            // TotalMinutes 1.5, printed with F0 as "Expires in 2 minutes"; 36 hours left gives
            // "Expires in 1.5 days".
            if (timeUntilExpiry.TotalSeconds < 60)
                return $"Expires in {timeUntilExpiry.TotalSeconds:F0} seconds";

            if (timeUntilExpiry.TotalMinutes < 60)
                return $"Expires in {timeUntilExpiry.TotalMinutes:F0} minutes";

            if (timeUntilExpiry.TotalHours < 24)
                return $"Expires in {timeUntilExpiry.TotalHours:F1} hours";

            return $"Expires in {timeUntilExpiry.TotalDays:F1} days";
        }

        // Commands
        public ICommand GetTokenCommand
        {
            // Built on first read and cached, so every binding gets the same command instance.
            get => _getTokenCommand ?? (_getTokenCommand = new Prism.Commands.DelegateCommand(OnGetToken));
        }

        public ICommand RefreshTokenCommand
        {
            // Prism evaluates this predicate when CanExecuteChanged is raised, which every token
            // change does.
            get => _refreshTokenCommand ?? (_refreshTokenCommand = new Prism.Commands.DelegateCommand(OnRefreshToken, () => CanRefreshToken));
        }

        public ICommand ClearTokenCommand
        {
            get => _clearTokenCommand ?? (_clearTokenCommand = new Prism.Commands.DelegateCommand(OnClearToken));
        }

        /// <summary>
        /// async void, so errors from AuthorizeAsync are caught below and shown through the error
        /// properties; any earlier error is cleared first.
        /// </summary>
        private async void OnGetToken()
        {
            OAuthErrorMessage = string.Empty;
            HasOAuthError = false;

            // A failed check has already set its own message, and no service call is made.
            if (!ValidateConfiguration())
                return;

            try
            {
                var tokenResult = await _oauthService.AuthorizeAsync(OAuthConfig);

                // Success needs both the Success flag and a non-empty access token; otherwise the
                // service's message, or a default when it has none, is shown.
                if (tokenResult.Success && !string.IsNullOrEmpty(tokenResult.AccessToken))
                {
                    OAuthConfig.CurrentAccessToken = tokenResult.AccessToken;
                    OAuthConfig.CurrentRefreshToken = tokenResult.RefreshToken;
                    OAuthConfig.TokenExpiresAt = tokenResult.ExpiresAt;
                    OAuthConfig.IdToken = tokenResult.IdToken;

                    // Update REST client with token
                    _rest.SetOAuthToken(tokenResult.AccessToken);

                    // Update test suite
                    _testSuite.OAuthConfig = OAuthConfig;

                    // Notify UI of changes
                    RaisePropertyChanged(nameof(HasToken));
                    // Together with the notices around it, this tells bindings that every
                    // token-derived value may have changed, since they read OAuthConfig on each
                    // get.
                    RaisePropertyChanged(nameof(IsTokenValid));
                    RaisePropertyChanged(nameof(IsTokenExpired));
                    RaisePropertyChanged(nameof(TokenStatusMessage));
                    RaisePropertyChanged(nameof(TokenExpirationMessage));
                    RaisePropertyChanged(nameof(TokenPreview));
                    RaisePropertyChanged(nameof(CanRefreshToken));
                    ((Prism.Commands.DelegateCommand)RefreshTokenCommand).RaiseCanExecuteChanged();
                }
                else
                {
                    OAuthErrorMessage = tokenResult.ErrorMessage ?? "Failed to obtain token";
                    HasOAuthError = true;
                }
            }
            catch (Exception ex)
            {
                OAuthErrorMessage = $"Error: {ex.Message}";
                HasOAuthError = true;
            }
        }

        private async void OnRefreshToken()
        {
            // Checks the same condition as the command's CanExecute, so a call with no token or no
            // refresh capability does nothing.
            if (!CanRefreshToken)
                return;

            OAuthErrorMessage = string.Empty;
            HasOAuthError = false;

            try
            {
                // RefreshAsync takes the current tokens as a result object, so one is rebuilt from
                // the values stored in the config.
                var currentToken = new OAuthTokenResult
                {
                    Success = true,
                    AccessToken = OAuthConfig.CurrentAccessToken,
                    RefreshToken = OAuthConfig.CurrentRefreshToken,
                    IdToken = OAuthConfig.IdToken,
                    ExpiresAt = OAuthConfig.TokenExpiresAt
                };

                // The returned result is handled like a fresh token: stored in the config, passed
                // to the REST client and written back to the suite.
                var tokenResult = await _oauthService.RefreshAsync(currentToken, OAuthConfig);

                if (tokenResult.Success && !string.IsNullOrEmpty(tokenResult.AccessToken))
                {
                    OAuthConfig.CurrentAccessToken = tokenResult.AccessToken;
                    OAuthConfig.CurrentRefreshToken = tokenResult.RefreshToken;
                    OAuthConfig.TokenExpiresAt = tokenResult.ExpiresAt;
                    OAuthConfig.IdToken = tokenResult.IdToken;

                    // Update REST client with token
                    _rest.SetOAuthToken(tokenResult.AccessToken);

                    // Update test suite
                    _testSuite.OAuthConfig = OAuthConfig;

                    // Notify UI of changes
                    RaisePropertyChanged(nameof(IsTokenValid));
                    RaisePropertyChanged(nameof(IsTokenExpired));
                    RaisePropertyChanged(nameof(TokenStatusMessage));
                    RaisePropertyChanged(nameof(TokenExpirationMessage));
                    RaisePropertyChanged(nameof(TokenPreview));
                    ((Prism.Commands.DelegateCommand)RefreshTokenCommand).RaiseCanExecuteChanged();
                }
                else
                {
                    OAuthErrorMessage = tokenResult.ErrorMessage ?? "Failed to refresh token";
                    HasOAuthError = true;
                }
            }
            catch (Exception ex)
            {
                OAuthErrorMessage = $"Error: {ex.Message}";
                HasOAuthError = true;
            }
        }

        private void OnClearToken()
        {
            // Dropping every token makes HasToken false, so the status text falls back to "No
            // token obtained".
            OAuthConfig.CurrentAccessToken = null;
            OAuthConfig.CurrentRefreshToken = null;
            OAuthConfig.IdToken = null;
            // Setting the expiry to now leaves no future expiry behind, and TokenExpirationMessage
            // is empty anyway once HasToken is false.
            OAuthConfig.TokenExpiresAt = DateTime.UtcNow;

            // The client sends no Authorization header for an empty token.
            _rest.SetOAuthToken(string.Empty);
            // Writes the cleared config back to the suite, as get and refresh do.
            _testSuite.OAuthConfig = OAuthConfig;
            OAuthErrorMessage = string.Empty;
            HasOAuthError = false;

            RaisePropertyChanged(nameof(HasToken));
            RaisePropertyChanged(nameof(IsTokenValid));
            RaisePropertyChanged(nameof(IsTokenExpired));
            RaisePropertyChanged(nameof(TokenStatusMessage));
            RaisePropertyChanged(nameof(TokenExpirationMessage));
            RaisePropertyChanged(nameof(TokenPreview));
            RaisePropertyChanged(nameof(CanRefreshToken));
            ((Prism.Commands.DelegateCommand)RefreshTokenCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The checks run in a fixed order (enabled, token URL, client ID, client secret) and stop
        /// at the first failure, so only one message is shown at a time.
        /// </summary>
        private bool ValidateConfiguration()
        {
            if (!OAuthConfig.IsEnabled)
            {
                OAuthErrorMessage = "OAuth is not enabled";
                HasOAuthError = true;
                return false;
            }

            if (string.IsNullOrEmpty(OAuthConfig.TokenUrl))
            {
                OAuthErrorMessage = "Token URL is required";
                HasOAuthError = true;
                return false;
            }

            if (string.IsNullOrEmpty(OAuthConfig.ClientId))
            {
                OAuthErrorMessage = "Client ID is required";
                HasOAuthError = true;
                return false;
            }

            // DeviceCode is the only grant type allowed here without a client secret; for example,
            // ClientCredentials with a blank secret fails this check.
            if (OAuthConfig.GrantType != OAuthGrantType.DeviceCode && string.IsNullOrEmpty(OAuthConfig.ClientSecret))
            {
                OAuthErrorMessage = "Client Secret is required";
                HasOAuthError = true;
                return false;
            }

            return true;
        }
    }
}
