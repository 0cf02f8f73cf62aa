using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;

namespace Engine.OAuth
{
    /// <summary>
    /// Orchestrates the OAuth 2.0 Client Credentials flow.
    /// Client Credentials flow uses client_id and client_secret to obtain an access token directly.
    /// This flow is intended for server-to-server authentication and does NOT include a refresh token.
    /// </summary>
    public class ClientCredentialsFlowHandler
    {
        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod()?.DeclaringType);

        private readonly IOAuthService _oauthService;

        /// <summary>
        /// Initializes a new instance of the ClientCredentialsFlowHandler.
        /// </summary>
        /// <param name="oauthService">The OAuth service for token requests</param>
        public ClientCredentialsFlowHandler(IOAuthService oauthService)
        {
            _oauthService = oauthService ?? throw new ArgumentNullException(nameof(oauthService));
        }

        /// <summary>
        /// Executes the Client Credentials flow to obtain an access token.
        /// </summary>
        /// <param name="config">OAuth configuration with Client ID, Secret, and Token URL</param>
        /// <returns>Token result containing access token or error information</returns>
        public async Task<OAuthTokenResult> AuthorizeAsync(OAuthConfig config)
        {
            if (config == null)
            {
                return OAuthTokenResult.Failure("Configuration is null");
            }

            if (string.IsNullOrEmpty(config.ClientId))
            {
                return OAuthTokenResult.Failure("Client ID is not configured");
            }

            if (string.IsNullOrEmpty(config.ClientSecret))
            {
                return OAuthTokenResult.Failure("Client Secret is not configured");
            }

            if (string.IsNullOrEmpty(config.TokenUrl))
            {
                return OAuthTokenResult.Failure("Token URL is not configured");
            }

            log.Info($"Starting Client Credentials flow for {config.ClientId}");

            try
            {
                // Request token using client credentials
                return await _oauthService.AuthorizeAsync(config);
            }
            catch (Exception ex)
            {
                log.Error("Client Credentials flow failed", ex);
                return OAuthTokenResult.Failure($"Authorization failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates that all required configuration is present for the flow.
        /// </summary>
        /// <param name="config">Configuration to validate</param>
        /// <returns>True if configuration is valid, false otherwise</returns>
        public bool ValidateConfiguration(OAuthConfig config)
        {
            if (config == null)
            {
                log.Warn("Configuration is null");
                return false;
            }

            if (string.IsNullOrEmpty(config.ClientId))
            {
                log.Warn("Client ID is empty");
                return false;
            }

            if (string.IsNullOrEmpty(config.ClientSecret))
            {
                log.Warn("Client Secret is empty");
                return false;
            }

            if (string.IsNullOrEmpty(config.TokenUrl))
            {
                log.Warn("Token URL is empty");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets validation error messages for the configuration.
        /// </summary>
        /// <param name="config">Configuration to validate</param>
        /// <returns>Array of error messages, empty if configuration is valid</returns>
        public string[] GetConfigurationErrors(OAuthConfig config)
        {
            var errors = new List<string>();

            if (config == null)
            {
                errors.Add("Configuration is null");
                return errors.ToArray();
            }

            if (string.IsNullOrEmpty(config.ClientId))
            {
                errors.Add("Client ID is required");
            }

            if (string.IsNullOrEmpty(config.ClientSecret))
            {
                errors.Add("Client Secret is required");
            }

            if (string.IsNullOrEmpty(config.TokenUrl))
            {
                errors.Add("Token URL is required");
            }

            // Validate URL format
            try
            {
                new Uri(config.TokenUrl, UriKind.Absolute);
            }
            catch
            {
                errors.Add("Token URL is not a valid URI");
            }

            return errors.ToArray();
        }
    }
}
