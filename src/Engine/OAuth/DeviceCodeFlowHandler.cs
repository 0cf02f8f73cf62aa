using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using log4net;

namespace Engine.OAuth
{
    /// <summary>
    /// Handles OAuth 2.0 Device Code flow (RFC 8628).
    /// Used for input-constrained devices that can't display a web browser.
    /// User visits a URL on a different device to authorize the application.
    /// </summary>
    public class DeviceCodeFlowHandler
    {
        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod()?.DeclaringType);

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Initializes a new instance of the DeviceCodeFlowHandler.
        /// </summary>
        public DeviceCodeFlowHandler() : this(new HttpClient())
        {
        }

        /// <summary>
        /// Initializes a new instance of the DeviceCodeFlowHandler with custom HTTP client.
        /// </summary>
        /// <param name="httpClient">HTTP client for making requests</param>
        public DeviceCodeFlowHandler(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Executes the Device Code flow with user interaction.
        /// </summary>
        /// <param name="config">OAuth configuration with device auth endpoints</param>
        /// <param name="onDeviceCodeReceived">Callback to display device code info to user</param>
        /// <param name="timeout">Maximum time to wait for user authorization (default 10 minutes)</param>
        /// <returns>Token result containing access token or error information</returns>
        public async Task<OAuthTokenResult> AuthorizeAsync(
            OAuthConfig config,
            Func<DeviceCodeInfo, Task> onDeviceCodeReceived = null,
            TimeSpan? timeout = null)
        {
            if (config == null)
            {
                return OAuthTokenResult.Failure("Configuration is null");
            }

            if (string.IsNullOrEmpty(config.TokenUrl))
            {
                return OAuthTokenResult.Failure("Token URL is not configured");
            }

            log.Info($"Starting Device Code flow for {config.ClientId}");

            try
            {
                // Step 1: Request device code from authorization server
                var deviceCodeInfo = await RequestDeviceCodeAsync(config);
                if (deviceCodeInfo == null)
                {
                    return OAuthTokenResult.Failure("Failed to request device code");
                }

                log.Info($"Device code received. User code: {deviceCodeInfo.UserCode}");

                // Step 2: Notify user of device code
                if (onDeviceCodeReceived != null)
                {
                    await onDeviceCodeReceived(deviceCodeInfo);
                }

                // Step 3: Poll for token
                return await PollForTokenAsync(config, deviceCodeInfo, timeout ?? TimeSpan.FromMinutes(10));
            }
            catch (Exception ex)
            {
                log.Error("Device Code flow failed", ex);
                return OAuthTokenResult.Failure($"Device Code flow failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Requests a device code from the device authorization endpoint, the AuthorizationUrl.
        /// </summary>
        private async Task<DeviceCodeInfo> RequestDeviceCodeAsync(OAuthConfig config)
        {
            try
            {
                var parameters = new Dictionary<string, string>
                {
                    { "client_id", config.ClientId }
                };

                if (!string.IsNullOrEmpty(config.Scope))
                {
                    parameters["scope"] = config.Scope;
                }

                var content = new FormUrlEncodedContent(parameters);
                var response = await _httpClient.PostAsync(config.AuthorizationUrl, content);

                if (!response.IsSuccessStatusCode)
                {
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    log.Error($"Device code request failed: {response.StatusCode} - {errorResponse}");
                    return null;
                }

                var jsonResponse = await response.Content.ReadAsStringAsync();
                return ParseDeviceCodeResponse(jsonResponse);
            }
            catch (Exception ex)
            {
                log.Error("Failed to request device code", ex);
                return null;
            }
        }

        /// <summary>
        /// Parses the device code response JSON.
        /// </summary>
        private DeviceCodeInfo ParseDeviceCodeResponse(string jsonResponse)
        {
            try
            {
                using (var document = JsonDocument.Parse(jsonResponse))
                {
                    var root = document.RootElement;

                    var deviceCode = root.TryGetProperty("device_code", out var dc) ? dc.GetString() : null;
                    var userCode = root.TryGetProperty("user_code", out var uc) ? uc.GetString() : null;
                    var verificationUri = root.TryGetProperty("verification_uri", out var vu) ? vu.GetString() : null;
                    var expiresIn = 1800; // 30 minutes default
                    if (root.TryGetProperty("expires_in", out var ei) && ei.ValueKind == JsonValueKind.Number && ei.TryGetInt32(out var expIn))
                    {
                        expiresIn = expIn;
                    }
                    var interval = 5; // 5 seconds default
                    if (root.TryGetProperty("interval", out var iv) && iv.ValueKind == JsonValueKind.Number && iv.TryGetInt32(out var int_val))
                    {
                        interval = int_val;
                    }

                    if (string.IsNullOrEmpty(deviceCode) || string.IsNullOrEmpty(userCode) || string.IsNullOrEmpty(verificationUri))
                    {
                        log.Error("Device code response missing required fields");
                        return null;
                    }

                    return new DeviceCodeInfo
                    {
                        DeviceCode = deviceCode,
                        UserCode = userCode,
                        VerificationUri = verificationUri,
                        ExpiresIn = expiresIn,
                        Interval = interval,
                        ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn)
                    };
                }
            }
            catch (JsonException ex)
            {
                log.Error("Failed to parse device code response", ex);
                return null;
            }
        }

        /// <summary>
        /// Polls the token endpoint for user authorization completion.
        /// </summary>
        private async Task<OAuthTokenResult> PollForTokenAsync(
            OAuthConfig config,
            DeviceCodeInfo deviceCodeInfo,
            TimeSpan timeout)
        {
            var startTime = DateTime.UtcNow;
            var interval = TimeSpan.FromSeconds(deviceCodeInfo.Interval);

            while (DateTime.UtcNow - startTime < timeout && DateTime.UtcNow < deviceCodeInfo.ExpiresAt)
            {
                await Task.Delay(interval);

                log.Debug("Polling for device code authorization...");

                try
                {
                    var parameters = new Dictionary<string, string>
                    {
                        { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" },
                        { "device_code", deviceCodeInfo.DeviceCode },
                        { "client_id", config.ClientId }
                    };

                    if (!string.IsNullOrEmpty(config.ClientSecret))
                    {
                        parameters["client_secret"] = config.ClientSecret;
                    }

                    var content = new FormUrlEncodedContent(parameters);
                    var response = await _httpClient.PostAsync(config.TokenUrl, content);
                    var jsonResponse = await response.Content.ReadAsStringAsync();

                    // Check for authorization_pending response
                    if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        using (var document = JsonDocument.Parse(jsonResponse))
                        {
                            var root = document.RootElement;
                            if (root.TryGetProperty("error", out var error))
                            {
                                var errorStr = error.GetString();
                                if (errorStr == "authorization_pending")
                                {
                                    log.Debug("Authorization pending, continuing to poll...");
                                    continue; // Keep polling
                                }
                                else if (errorStr == "slow_down")
                                {
                                    log.Debug("Auth server requested slower polling");
                                    interval = interval.Add(TimeSpan.FromSeconds(5));
                                    continue;
                                }
                                else
                                {
                                    // access_denied, expired_token or any other error ends the flow.
                                    return OAuthTokenResult.Failure($"Device code flow failed: {errorStr}");
                                }
                            }
                        }
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        return ParseTokenResponse(jsonResponse);
                    }

                    log.Warn($"Token polling returned: {response.StatusCode}");
                }
                catch (Exception ex)
                {
                    log.Error("Token polling failed", ex);
                }
            }

            if (DateTime.UtcNow >= deviceCodeInfo.ExpiresAt)
            {
                return OAuthTokenResult.Failure("Device code expired");
            }

            return OAuthTokenResult.Failure("Device code authorization timed out");
        }

        /// <summary>
        /// Parses the token response JSON.
        /// </summary>
        private OAuthTokenResult ParseTokenResponse(string jsonResponse)
        {
            try
            {
                using (var document = JsonDocument.Parse(jsonResponse))
                {
                    var root = document.RootElement;

                    if (root.TryGetProperty("error", out var error))
                    {
                        return OAuthTokenResult.Failure(error.GetString() ?? "Unknown error", jsonResponse);
                    }

                    var accessToken = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        return OAuthTokenResult.Failure("No access_token in response", jsonResponse);
                    }

                    var expiresIn = 3600;
                    if (root.TryGetProperty("expires_in", out var ei) && ei.ValueKind == JsonValueKind.Number && ei.TryGetInt32(out var expIn))
                    {
                        expiresIn = expIn;
                    }

                    var idToken = root.TryGetProperty("id_token", out var it) ? it.GetString() : null;

                    log.Info("Device code authorization successful");
                    return OAuthTokenResult.CreateSuccess(accessToken, expiresIn, null, idToken, "Bearer", null, jsonResponse);
                }
            }
            catch (JsonException ex)
            {
                log.Error("Failed to parse token response", ex);
                return OAuthTokenResult.Failure("Failed to parse token: " + ex.Message, jsonResponse);
            }
        }
    }

    /// <summary>
    /// Information about device code for user interaction.
    /// </summary>
    public class DeviceCodeInfo
    {
        /// <summary>
        /// Gets or sets the device code from the authorization server.
        /// </summary>
        public string DeviceCode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the user code that the user enters on the verification page.
        /// </summary>
        public string UserCode { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the URI where users enter the user code.
        /// </summary>
        public string VerificationUri { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the number of seconds until the device code expires.
        /// </summary>
        public int ExpiresIn { get; set; }

        /// <summary>
        /// Gets or sets the polling interval in seconds.
        /// </summary>
        public int Interval { get; set; } = 5;

        /// <summary>
        /// Gets or sets the UTC time when the device code expires.
        /// </summary>
        public DateTime ExpiresAt { get; set; }
    }
}
