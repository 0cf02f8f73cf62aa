using log4net;

namespace Engine.OAuth;

/// <summary>
/// Manages OAuth tokens with automatic refresh logic and caching
/// </summary>
public class OAuthTokenManager
{
    private static readonly ILog log = LogManager.GetLogger(typeof(OAuthTokenManager));
    private readonly IOAuthService _oauthService;
    private OAuthTokenResult _currentToken;
    private OAuthConfig _currentConfig;
    private readonly int _refreshBufferMinutes;

    public event EventHandler<TokenStateChangedEventArgs> TokenStateChanged;

    public OAuthTokenManager(IOAuthService oauthService, int refreshBufferMinutes = 2)
    {
        _oauthService = oauthService ?? throw new ArgumentNullException(nameof(oauthService));
        _refreshBufferMinutes = refreshBufferMinutes;
    }

    /// <summary>
    /// Gets a valid token, automatically refreshing if needed
    /// </summary>
    public async Task<OAuthTokenResult?> GetValidTokenAsync(OAuthConfig config)
    {
        if (config == null)
            return null;

        if (string.IsNullOrEmpty(_currentToken?.AccessToken))
            return null;

        // Remembered only; refresh uses the config passed in this call.
        _currentConfig = config;

        if (_oauthService.NeedsRefresh(_currentToken, _refreshBufferMinutes))
        {
            // Token is expiring soon, attempt refresh
            log.Info("Token expiring soon, attempting refresh");
            var refreshedToken = await _oauthService.RefreshAsync(_currentToken, config);

            if (refreshedToken != null && refreshedToken.Success)
            {
                SetToken(refreshedToken, TokenStateChange.Refreshed);
                return _currentToken;
            }

            log.Warn($"Token refresh failed: {refreshedToken?.ErrorMessage ?? "Unknown error"}");
            // Return the failed refresh result, let caller decide
            return refreshedToken; // May be null or error
        }

        return _currentToken;
    }

    /// <summary>
    /// Stores a token and triggers change event
    /// </summary>
    public void SetToken(OAuthTokenResult token, TokenStateChange stateChange = TokenStateChange.Obtained)
    {
        _currentToken = token;
        OnTokenStateChanged(new TokenStateChangedEventArgs
        {
            Token = token,
            StateChange = stateChange,
            Timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Gets the current cached token
    /// </summary>
    public OAuthTokenResult GetCurrentToken()
    {
        return _currentToken;
    }

    /// <summary>
    /// Clears the cached token
    /// </summary>
    public void ClearToken()
    {
        _currentToken = null;
        OnTokenStateChanged(new TokenStateChangedEventArgs
        {
            Token = null,
            StateChange = TokenStateChange.Cleared,
            Timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Gets expiration info about current token
    /// </summary>
    public TokenExpirationInfo GetExpirationInfo()
    {
        if (_currentToken == null)
            return null;

        var timeRemaining = _currentToken.TimeRemaining;
        var isExpired = _currentToken.IsExpired;
        var isExpiringSoon = _currentToken.IsExpiringSoon(_refreshBufferMinutes);

        return new TokenExpirationInfo
        {
            ExpiresAt = _currentToken.ExpiresAt,
            TimeRemaining = timeRemaining,
            IsExpired = isExpired,
            IsExpiringSoon = isExpiringSoon,
            ExpirationMessage = _currentToken.GetExpirationMessage()
        };
    }

    /// <summary>
    /// Gets the current access token if available
    /// </summary>
    public string GetAccessToken()
    {
        return _currentToken?.AccessToken;
    }

    /// <summary>
    /// Checks if token refresh is needed
    /// </summary>
    public bool IsRefreshNeeded()
    {
        // Unlike NeedsRefresh, no cached token means no refresh is needed here.
        if (_currentToken == null)
            return false;

        return _oauthService.NeedsRefresh(_currentToken, _refreshBufferMinutes);
    }

    protected virtual void OnTokenStateChanged(TokenStateChangedEventArgs e)
    {
        TokenStateChanged?.Invoke(this, e);
    }
}

public enum TokenStateChange
{
    Obtained,
    Refreshed,
    Cleared,
    Expired
}

public class TokenStateChangedEventArgs : EventArgs
{
    public OAuthTokenResult Token { get; set; }
    public TokenStateChange StateChange { get; set; }
    public DateTime Timestamp { get; set; }
}

public class TokenExpirationInfo
{
    public DateTime ExpiresAt { get; set; }
    public TimeSpan TimeRemaining { get; set; }
    public bool IsExpired { get; set; }
    public bool IsExpiringSoon { get; set; }
    public string ExpirationMessage { get; set; } = string.Empty;
}
