/*
 * Obtains and refreshes OAuth access tokens by posting form-encoded requests to a token endpoint
 * and turning the JSON reply into an OAuthTokenResult. AuthorizeAsync checks the config, then
 * dispatches on grant type: client credentials posts directly, device code goes through
 * DeviceCodeFlowHandler, and both code variants go through AuthorizationCodeFlowHandler, which is
 * handed this service. The PKCE verifier is the only state kept between calls: the PKCE flow
 * stores it before the handler runs, and ExchangeAuthorizationCodeAsync sends and clears it.
 * Client credentials, refresh and code exchange all end in ExchangeTokenAsync, which reports
 * failures as results, not exceptions.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using log4net;

namespace Engine.OAuth;

public class OAuthService : IOAuthService
{
    private static readonly ILog log = LogManager.GetLogger(typeof(OAuthService));
    /// <summary>
    /// Shared by every token post from this instance and by the device-code handler.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IAuthorizationCodeListener _authorizationCodeListener;
    /// <summary>
    /// Set by the PKCE flow and read by ExchangeAuthorizationCodeAsync; null or empty means no
    /// code_verifier is sent.
    /// </summary>
    private string _currentCodeVerifier;

    /// <summary>
    /// Defaults to a new HttpClient and the localhost code listener.
    /// </summary>
    public OAuthService()
        : this(new HttpClient(), new LocalhostAuthorizationCodeListener())
    {
    }

    public OAuthService(HttpClient httpClient)
        : this(httpClient, new LocalhostAuthorizationCodeListener())
    {
    }

    /// <summary>
    /// Both dependencies are required; a null one throws here rather than when a flow first runs.
    /// </summary>
    public OAuthService(HttpClient httpClient, IAuthorizationCodeListener authorizationCodeListener)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _authorizationCodeListener = authorizationCodeListener ?? throw new ArgumentNullException(nameof(authorizationCodeListener));
    }

    public async Task<OAuthTokenResult> AuthorizeAsync(OAuthConfig config)
    {
        // Bad configuration comes back as a failed result, not an exception, so callers only need
        // to check Success.
        if (config == null)
            return OAuthTokenResult.Failure("Configuration is null");

        // TokenUrl is required for every grant type, device code included, before any flow starts.
        if (string.IsNullOrEmpty(config.TokenUrl))
            return OAuthTokenResult.Failure("Token URL is not configured");

        try
        {
            switch (config.GrantType)
            {
                case OAuthGrantType.AuthorizationCode:
                    return await AuthorizeAuthorizationCodeAsync(config);

                case OAuthGrantType.AuthorizationCodePKCE:
                    return await AuthorizeAuthorizationCodePKCEAsync(config);

                case OAuthGrantType.ClientCredentials:
                    return await AuthorizeClientCredentialsAsync(config);

                case OAuthGrantType.DeviceCode:
                    return await AuthorizeDeviceCodeAsync(config);

                // Reached only for a value outside the four handled members, such as an integer
                // cast to the enum.
                default:
                    return OAuthTokenResult.Failure($"Unsupported grant type: {config.GrantType}");
            }
        }
        catch (Exception ex)
        {
            // Any exception escaping a flow ends here and becomes a failure whose raw response
            // holds the stack trace.
            log.Error("OAuth authorization failed", ex);
            return OAuthTokenResult.Failure("Authorization failed: " + ex.Message, ex.StackTrace);
        }
    }

    private async Task<OAuthTokenResult> AuthorizeAuthorizationCodeAsync(OAuthConfig config)
    {
        log.Info("Starting Authorization Code flow for " + config.ClientId);
        // A verifier left by a PKCE run that failed before its exchange must not be sent here.
        _currentCodeVerifier = null;

        var handler = new AuthorizationCodeFlowHandler(this, _authorizationCodeListener);
        // Passes a five-minute span and, unlike the PKCE path, no code challenge.
        return await handler.AuthorizeAsync(config, TimeSpan.FromMinutes(5));
    }

    private async Task<OAuthTokenResult> AuthorizeAuthorizationCodePKCEAsync(OAuthConfig config)
    {
        log.Info("Starting Authorization Code + PKCE flow for " + config.ClientId);

        // The verifier must be in the field before the handler runs, because
        // ExchangeAuthorizationCodeAsync reads it from there, not from a parameter.
        var (codeVerifier, codeChallenge) = PkceGenerator.GenerateCodePair();
        _currentCodeVerifier = codeVerifier; // Store for later exchange

        // Only the challenge, a SHA-256 hash of the verifier, is written to the log.
        log.Debug($"PKCE Code Challenge: {codeChallenge}");

        // The handler opens the authorization URL with the challenge and exchanges the code.
        var handler = new AuthorizationCodeFlowHandler(this, _authorizationCodeListener);
        return await handler.AuthorizeAsync(config, TimeSpan.FromMinutes(5), codeChallenge);
    }

    private async Task<OAuthTokenResult> AuthorizeClientCredentialsAsync(OAuthConfig config)
    {
        log.Info("Starting Client Credentials flow for " + config.ClientId);

        // client_secret is always sent here, unlike RefreshAsync, which leaves it out when empty.
        var requestBody = new Dictionary<string, string>
        {
            { "grant_type", "client_credentials" },
            { "client_id", config.ClientId },
            { "client_secret", config.ClientSecret }
        };

        if (!string.IsNullOrEmpty(config.Scope))
            requestBody["scope"] = config.Scope;

        // Add extra parameters if specified
        if (!string.IsNullOrEmpty(config.ExtraParameters))
        {
            // ExtraParameters must be a JSON object of string values, and each property overwrites
            // any entry with the same name, grant_type included. Invalid JSON, a non-object root
            // or a non-string value throws, is logged as a warning and ends the loop; properties
            // already copied stay, and the request is still sent.
            try
            {
                using var doc = JsonDocument.Parse(config.ExtraParameters);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    requestBody[prop.Name] = prop.Value.GetString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to parse extra parameters JSON", ex);
            }
        }

        return await ExchangeTokenAsync(config.TokenUrl, requestBody);
    }

    private async Task<OAuthTokenResult> AuthorizeDeviceCodeAsync(OAuthConfig config)
    {
        log.Info("Starting Device Code flow for " + config.ClientId);

        // The user code and the verification address reach the user through the log and the browser.
        return await new DeviceCodeFlowHandler(_httpClient).AuthorizeAsync(config, info =>
        {
            log.Info($"Open {info.VerificationUri} and enter the code {info.UserCode}");
            AuthorizationCodeFlowHandler.OpenBrowser(info.VerificationUri);
            return Task.CompletedTask;
        });
    }

    public async Task<OAuthTokenResult> RefreshAsync(OAuthTokenResult token, OAuthConfig config)
    {
        // Checks run in order: token, refresh token, then config. A null token is reported first
        // even when config is also null, and config?. keeps a null config from throwing.
        if (token == null)
            return OAuthTokenResult.Failure("Token is null");

        if (string.IsNullOrEmpty(token.RefreshToken))
            return OAuthTokenResult.Failure("No refresh token available");

        if (string.IsNullOrEmpty(config?.TokenUrl))
            return OAuthTokenResult.Failure("Token URL is not configured");

        log.Info("Refreshing token for " + config.ClientId);

        var requestBody = new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" },
            { "refresh_token", token.RefreshToken },
            { "client_id", config.ClientId }
        };

        // A client without a secret sends none, so the form carries no empty client_secret.
        if (!string.IsNullOrEmpty(config.ClientSecret))
            requestBody["client_secret"] = config.ClientSecret;

        return await ExchangeTokenAsync(config.TokenUrl, requestBody);
    }

    public bool NeedsRefresh(OAuthTokenResult token, int minutesBuffer = 2)
    {
        // A missing token counts as needing refresh.
        if (token == null)
            return true;

        // Compares ExpiresAt with now plus the buffer: with the default 2 minutes, a token
        // expiring in 90 seconds needs refresh and one expiring in 3 minutes does not.
        return token.IsExpiringSoon(minutesBuffer);
    }

    public async Task<bool> RevokeAsync(OAuthTokenResult token, OAuthConfig config)
    {
        log.Info("Token revocation not yet implemented");
        return true;
    }

    // Helper methods

    public async Task<OAuthTokenResult> ExchangeAuthorizationCodeAsync(string code, OAuthConfig config)
    {
        // client_secret and redirect_uri are always sent from config; OAuth 2 requires
        // redirect_uri to match the value sent in the authorization request.
        var requestBody = new Dictionary<string, string>
        {
            { "grant_type", "authorization_code" },
            { "code", code },
            { "client_id", config.ClientId },
            { "client_secret", config.ClientSecret },
            { "redirect_uri", config.RedirectUri }
        };

        // Add code verifier for PKCE flow
        if (!string.IsNullOrEmpty(_currentCodeVerifier))
        {
            requestBody["code_verifier"] = _currentCodeVerifier;
            // Clearing right after use keeps one PKCE run's verifier out of any later exchange.
            _currentCodeVerifier = null; // Clear after use
        }

        return await ExchangeTokenAsync(config.TokenUrl, requestBody);
    }

    private async Task<OAuthTokenResult> ExchangeTokenAsync(string tokenUrl, Dictionary<string, string> requestBody)
    {
        try
        {
            log.Debug($"Exchanging token at: {tokenUrl}");

            // Sends the fields as application/x-www-form-urlencoded, the format token endpoints
            // accept.
            var content = new FormUrlEncodedContent(requestBody);
            var response = await _httpClient.PostAsync(tokenUrl, content);

            // The body is read before the status check so an error reply can be logged and
            // returned as the raw response.
            var jsonResponse = await response.Content.ReadAsStringAsync();

            log.Debug($"Token endpoint response: {response.StatusCode}");

            if (!response.IsSuccessStatusCode)
            {
                log.Warn($"Token endpoint returned: {response.StatusCode} - {jsonResponse}");
                // A non-success status fails with the status in the message and the reply body as
                // the raw response, without trying to parse it.
                return OAuthTokenResult.Failure(
                    $"Token endpoint returned {response.StatusCode}",
                    jsonResponse);
            }

            return ParseTokenResponse(jsonResponse);
        }
        catch (Exception ex)
        {
            // Network errors, bad URLs and non-JSON exceptions from ParseTokenResponse land here;
            // the result then has no raw body.
            log.Error("Token exchange failed", ex);
            return OAuthTokenResult.Failure("Token exchange failed: " + ex.Message);
        }
    }

    private OAuthTokenResult ParseTokenResponse(string jsonResponse)
    {
        try
        {
            using var jsonDocument = JsonDocument.Parse(jsonResponse);
            var root = jsonDocument.RootElement;

            // Check for error response
            if (root.TryGetProperty("error", out var errorElement))
            {
                // An error property wins even when access_token is also present.
                var errorMessage = errorElement.GetString() ?? "Unknown error";
                var errorDesc = root.TryGetProperty("error_description", out var descElement)
                    ? descElement.GetString()
                    : null;

                // For example, error "invalid_grant" with description "code expired" gives the
                // message "invalid_grant: code expired"; with no description, only
                // "invalid_grant".
                return OAuthTokenResult.Failure(
                    string.IsNullOrEmpty(errorDesc)
                        ? errorMessage
                        : errorMessage + ": " + errorDesc,
                    jsonResponse);
            }

            // Extract token information
            var accessToken = root.TryGetProperty("access_token", out var atElement)
                ? atElement.GetString()
                : null;

            if (string.IsNullOrEmpty(accessToken))
                return OAuthTokenResult.Failure("No access_token in response", jsonResponse);

            // expires_in falls back to 3600 when it is missing, not a JSON number or outside int
            // range; a string "7200" also gives 3600.
            var expiresIn = 3600; // Default 1 hour
            if (root.TryGetProperty("expires_in", out var expElement) && expElement.ValueKind == JsonValueKind.Number && expElement.TryGetInt32(out var expValue))
                expiresIn = expValue;

            var refreshToken = root.TryGetProperty("refresh_token", out var rtElement)
                ? rtElement.GetString()
                : null;

            var idToken = root.TryGetProperty("id_token", out var itElement)
                ? itElement.GetString()
                : null;

            // A missing or null token_type becomes Bearer.
            var tokenType = root.TryGetProperty("token_type", out var ttElement)
                ? ttElement.GetString() ?? "Bearer"
                : "Bearer";

            var scope = root.TryGetProperty("scope", out var scElement)
                ? scElement.GetString()
                : null;

            log.Info($"Token received successfully, expires in {expiresIn} seconds");

            return OAuthTokenResult.CreateSuccess(
                accessToken,
                expiresIn,
                refreshToken,
                idToken,
                tokenType,
                scope,
                jsonResponse);
        }
        catch (JsonException ex)
        {
            // Only JsonException is handled here; GetString on a non-string property throws
            // InvalidOperationException, which ExchangeTokenAsync catches instead.
            log.Error("Failed to parse token response JSON", ex);
            return OAuthTokenResult.Failure(
                "Failed to parse token response: " + ex.Message,
                jsonResponse);
        }
    }

    /// <summary>
    /// AuthorizationUrl, ClientId and RedirectUri must be non-null, since Contains and
    /// EscapeDataString throw on null.
    /// </summary>
    internal string BuildAuthorizationUrl(OAuthConfig config, string codeChallenge, string codeChallengeMethod)
    {
        var urlBuilder = new StringBuilder(config.AuthorizationUrl);
        urlBuilder.Append(config.AuthorizationUrl.Contains("?") ? "&" : "?");

        var parameters = new Dictionary<string, string>
        {
            { "client_id", config.ClientId },
            { "redirect_uri", config.RedirectUri },
            { "response_type", "code" }
        };

        if (!string.IsNullOrEmpty(config.Scope))
            parameters["scope"] = config.Scope;

        // Challenge fields are added only when a challenge is given; a null method becomes S256,
        // the SHA-256 method PkceGenerator uses.
        if (!string.IsNullOrEmpty(codeChallenge))
        {
            parameters["code_challenge"] = codeChallenge;
            parameters["code_challenge_method"] = codeChallengeMethod ?? "S256";
        }

        // Add extra parameters if specified
        if (!string.IsNullOrEmpty(config.ExtraParameters))
        {
            // Same rules as in the client credentials flow: string values only, and a property can
            // overwrite client_id, redirect_uri or response_type.
            try
            {
                using var doc = JsonDocument.Parse(config.ExtraParameters);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    parameters[prop.Name] = prop.Value.GetString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                log.Warn("Failed to parse extra parameters JSON", ex);
            }
        }

        urlBuilder.Append(string.Join("&", parameters.Select(p =>
            $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}")));

        return urlBuilder.ToString();
    }
}
