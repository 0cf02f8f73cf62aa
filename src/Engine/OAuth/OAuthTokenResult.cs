/*
 * Carries either a token with its expiry or a failure message, plus the raw reply. It answers
 * expiry questions by comparing ExpiresAt with the current UTC time.
 */
namespace Engine.OAuth;

public class OAuthTokenResult
{
    public bool Success { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public string IdToken { get; set; }
    public string TokenType { get; set; } = "Bearer";
    public int ExpiresIn { get; set; } // seconds
    /// <summary>
    /// The factories set this in UTC, and every check compares it with DateTime.UtcNow.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    public string Scope { get; set; }
    public string ErrorMessage { get; set; }
    public string RawResponse { get; set; }

    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
    /// <summary>
    /// With the default 2-minute buffer, a token expiring in 90 seconds already counts as expiring
    /// soon.
    /// </summary>
    public bool IsExpiringSoon(int minutesBuffer = 2) =>
        DateTime.UtcNow.AddMinutes(minutesBuffer) >= ExpiresAt;

    public TimeSpan TimeRemaining => ExpiresAt - DateTime.UtcNow;

    public string GetExpirationMessage()
    {
        if (IsExpired)
            return "Token expired";

        var remaining = TimeRemaining;
        // The unit follows the thresholds: 45 seconds gives "Expires in 45s", 30 minutes "Expires
        // in 30m", 5.5 hours "Expires in 5.5h" and 36 hours "Expires in 1.5d".
        if (remaining.TotalSeconds < 60)
            return $"Expires in {remaining.TotalSeconds:F0}s";
        if (remaining.TotalMinutes < 60)
            return $"Expires in {remaining.TotalMinutes:F0}m";
        if (remaining.TotalHours < 24)
            return $"Expires in {remaining.TotalHours:F1}h";

        return $"Expires in {remaining.TotalDays:F1}d";
    }

    public static OAuthTokenResult Failure(string errorMessage, string rawResponse = null)
    {
        // Setting ExpiresAt to now makes a failure count as expired at once.
        return new OAuthTokenResult
        {
            Success = false,
            ErrorMessage = errorMessage,
            RawResponse = rawResponse,
            ExpiresAt = DateTime.UtcNow
        };
    }

    public static OAuthTokenResult CreateSuccess(string accessToken, int expiresIn, 
        string refreshToken = null, string idToken = null, string tokenType = "Bearer",
        string scope = null, string rawResponse = null)
    {
        // An expiresIn of 3600 puts ExpiresAt one hour after creation, while ExpiresIn keeps the
        // original seconds.
        var expiresAt = DateTime.UtcNow.AddSeconds(expiresIn);

        return new OAuthTokenResult
        {
            Success = true,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            IdToken = idToken,
            TokenType = tokenType,
            ExpiresIn = expiresIn,
            ExpiresAt = expiresAt,
            Scope = scope,
            RawResponse = rawResponse
        };
    }
}
