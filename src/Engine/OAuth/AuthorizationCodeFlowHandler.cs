using System;
using System.Diagnostics;
using System.Threading.Tasks;
using log4net;

namespace Engine.OAuth
{
    /// <summary>
    /// Orchestrates the OAuth 2.0 Authorization Code flow.
    /// Opens the authorization URL in the system browser, waits for the redirect with the code and
    /// exchanges the code for a token through the OAuth service.
    /// </summary>
    public class AuthorizationCodeFlowHandler
    {
        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod()?.DeclaringType);

        private readonly OAuthService _oauthService;
        private readonly IAuthorizationCodeListener _listener;

        /// <summary>
        /// Initializes a new instance of the AuthorizationCodeFlowHandler.
        /// </summary>
        /// <param name="oauthService">The OAuth service that exchanges the code</param>
        /// <param name="listener">The listener that receives the redirect</param>
        public AuthorizationCodeFlowHandler(OAuthService oauthService, IAuthorizationCodeListener listener)
        {
            _oauthService = oauthService ?? throw new ArgumentNullException(nameof(oauthService));
            _listener = listener ?? throw new ArgumentNullException(nameof(listener));
        }

        /// <summary>
        /// Executes the Authorization Code flow.
        /// </summary>
        /// <param name="config">OAuth configuration with authorization and token URLs</param>
        /// <param name="timeout">Maximum time to wait for the redirect</param>
        /// <param name="codeChallenge">The PKCE S256 challenge, or null without PKCE</param>
        /// <returns>Token result containing access token or error information</returns>
        public async Task<OAuthTokenResult> AuthorizeAsync(OAuthConfig config, TimeSpan timeout, string codeChallenge = null)
        {
            if (config == null)
            {
                return OAuthTokenResult.Failure("Configuration is null");
            }

            if (string.IsNullOrEmpty(config.AuthorizationUrl))
            {
                return OAuthTokenResult.Failure("Authorization URL is not configured");
            }

            var authorizationUrl = _oauthService.BuildAuthorizationUrl(config, codeChallenge, "S256");
            log.Debug($"Authorization URL: {authorizationUrl}");

            // The listener starts before the browser opens, so an immediate redirect is not missed.
            var codeTask = _listener.ListenForAuthorizationCodeAsync(config.RedirectUri, timeout);
            OpenBrowser(authorizationUrl);

            var code = await codeTask;
            if (string.IsNullOrEmpty(code))
            {
                return OAuthTokenResult.Failure("No authorization code was received");
            }

            log.Info("Authorization code received, exchanging it for a token");
            return await _oauthService.ExchangeAuthorizationCodeAsync(code, config);
        }

        /// <summary>
        /// A machine without a browser only logs a warning; the user can open the URL by hand.
        /// </summary>
        internal static void OpenBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                log.Warn($"Could not open the browser; open {url} to authorize", ex);
            }
        }
    }
}
