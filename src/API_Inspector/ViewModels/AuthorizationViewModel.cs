using Engine;
using Prism.Mvvm;
using Prism.Navigation.Regions;

namespace API_Inspector.ViewModels
{
    /// <summary>
    /// Chooses how requests are authorized. Each type shows its view in the AuthOptions region and
    /// is applied to the REST client at once; OAuth2 sends the token the OAuth panel obtained.
    /// </summary>
    public class AuthorizationViewModel : BindableBase
    {
        private const string AuthOptionsRegionName = "AuthOptions";
        private readonly IRestApiClient _restApiClient;
        private readonly ITestSuite _testSuite;
        private readonly IRegionManager _regionManager;
        private AuthenticationType _selectedAuthenticationType = AuthenticationType.None;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _bearerToken = string.Empty;

        public AuthorizationViewModel(IRestApiClient restApiClient, ITestSuite testSuite, IRegionManager regionManager)
        {
            _restApiClient = restApiClient ?? throw new ArgumentNullException(nameof(restApiClient));
            _testSuite = testSuite ?? throw new ArgumentNullException(nameof(testSuite));
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
        }

        public IEnumerable<AuthenticationType> AuthenticationTypes => Enum.GetValues<AuthenticationType>();

        public AuthenticationType SelectedAuthenticationType
        {
            get => _selectedAuthenticationType;
            set
            {
                if (!SetProperty(ref _selectedAuthenticationType, value))
                    return;

                // Choosing OAuth 2 enables it, which the OAuth panel checks before Get Token.
                if (_testSuite.OAuthConfig != null)
                    _testSuite.OAuthConfig.IsEnabled = value == AuthenticationType.OAuth2;
                if (_regionManager.Regions.ContainsRegionWithName(AuthOptionsRegionName))
                    _regionManager.RequestNavigate(AuthOptionsRegionName, ViewNameFor(value));
                Apply();
            }
        }

        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value ?? string.Empty, Apply);
        }

        /// <summary>
        /// Set by AuthBasic's code-behind, since a PasswordBox cannot be bound.
        /// </summary>
        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value ?? string.Empty, Apply);
        }

        public string BearerToken
        {
            get => _bearerToken;
            set => SetProperty(ref _bearerToken, value ?? string.Empty, Apply);
        }

        private static string ViewNameFor(AuthenticationType type) => type switch
        {
            AuthenticationType.BasicAuth => "AuthBasic",
            AuthenticationType.BearerToken => "AuthBearer",
            AuthenticationType.OAuth2 => "OAuthPanel",
            _ => "AuthNone"
        };

        private void Apply()
        {
            switch (SelectedAuthenticationType)
            {
                case AuthenticationType.None:
                    _restApiClient.SetAuthorizationNone();
                    break;
                case AuthenticationType.BasicAuth:
                    _restApiClient.SetUsernamePassword(Username, Password);
                    break;
                case AuthenticationType.BearerToken:
                    _restApiClient.SetBearerToken(BearerToken);
                    break;
                case AuthenticationType.OAuth2:
                    // The suite keeps the token the OAuth panel obtained; until then none is sent.
                    _restApiClient.SetOAuthToken(_testSuite.OAuthConfig?.CurrentAccessToken ?? string.Empty);
                    break;
            }
        }
    }
}
