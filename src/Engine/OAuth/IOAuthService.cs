namespace Engine.OAuth;

/// <summary>
/// Failures come back as results with Success false rather than as exceptions.
/// </summary>
public interface IOAuthService
{
    /// <summary>
    /// Obtains an OAuth access token using the configured grant type.
    /// </summary>
    Task<OAuthTokenResult> AuthorizeAsync(OAuthConfig config);

    /// <summary>
    /// Refreshes an existing access token using the refresh token.
    /// </summary>
    Task<OAuthTokenResult> RefreshAsync(OAuthTokenResult token, OAuthConfig config);

    /// <summary>
    /// Checks if the token needs to be refreshed (expired or expiring within a buffer time).
    /// </summary>
    bool NeedsRefresh(OAuthTokenResult token, int minutesBuffer = 2);

    /// <summary>
    /// Revokes the token if the provider supports it.
    /// </summary>
    Task<bool> RevokeAsync(OAuthTokenResult token, OAuthConfig config);
}
