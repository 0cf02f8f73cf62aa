using System;
using System.Net.Http;
using log4net;

namespace Engine.OAuth
{
    /// <summary>
    /// OAuth 2.0 configuration model.
    /// </summary>
    public class OAuthConfig
    {
        /// <summary>
        /// Gets or sets whether OAuth is enabled.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the OAuth grant type.
        /// </summary>
        public OAuthGrantType GrantType { get; set; }

        /// <summary>
        /// Gets or sets the authorization endpoint URL.
        /// </summary>
        public string AuthorizationUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the token endpoint URL.
        /// </summary>
        public string TokenUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the client ID.
        /// </summary>
        public string ClientId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the client secret.
        /// </summary>
        public string ClientSecret { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the redirect URI.
        /// </summary>
        public string RedirectUri { get; set; } = "http://localhost:8080/callback";

        /// <summary>
        /// Gets or sets the requested OAuth scopes.
        /// </summary>
        public string Scope { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets extra parameters for the authorization request.
        /// </summary>
        public string ExtraParameters { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the current access token (if available).
        /// </summary>
        public string CurrentAccessToken { get; set; }

        /// <summary>
        /// Gets or sets the refresh token (if available).
        /// </summary>
        public string CurrentRefreshToken { get; set; }

        /// <summary>
        /// Gets or sets the token expiration time.
        /// </summary>
        public DateTime TokenExpiresAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets the ID token (if using OpenID Connect).
        /// </summary>
        public string IdToken { get; set; }

        /// <summary>
        /// Creates a deep copy of this configuration.
        /// </summary>
        public OAuthConfig Clone()
        {
            // Copying string references is enough here because strings are immutable. Any property
            // added to the class must also be added here, or clones silently reset it to its
            // default.
            return new OAuthConfig
            {
                IsEnabled = IsEnabled,
                GrantType = GrantType,
                AuthorizationUrl = AuthorizationUrl,
                TokenUrl = TokenUrl,
                ClientId = ClientId,
                ClientSecret = ClientSecret,
                RedirectUri = RedirectUri,
                Scope = Scope,
                ExtraParameters = ExtraParameters,
                CurrentAccessToken = CurrentAccessToken,
                CurrentRefreshToken = CurrentRefreshToken,
                TokenExpiresAt = TokenExpiresAt,
                IdToken = IdToken
            };
        }

        /// <summary>
        /// Checks if the current access token is about to expire.
        /// </summary>
        /// <param name="minutesBuffer">Minutes before expiration to consider token as expiring.</param>
        public bool IsTokenExpiringSoon(int minutesBuffer = 2)
        {
            // A missing token counts as expiring, so callers fetch one instead of sending an empty
            // token.
            if (string.IsNullOrEmpty(CurrentAccessToken))
                return true;

            // With expiry at 12:00 UTC and the default buffer of 2, this is true from 11:58
            // onward. A buffer of 0 is true only at or after expiry, and a negative buffer accepts
            // an already expired token. TokenExpiresAt must hold UTC, since a local time shifts
            // the check by the zone offset. Its default is the construction time, so a fresh
            // config always reads as expiring.
            return DateTime.UtcNow.AddMinutes(minutesBuffer) >= TokenExpiresAt;
        }

        /// <summary>
        /// Gets whether the configuration can request token refresh.
        /// </summary>
        public bool CanRefreshToken => !string.IsNullOrEmpty(CurrentRefreshToken) &&
                                       (GrantType == OAuthGrantType.AuthorizationCode ||
                                        GrantType == OAuthGrantType.AuthorizationCodePKCE);

        /// <summary>
        /// Gets a human-readable description of the grant type.
        /// </summary>
        public string GetGrantTypeDisplayName()
        {
            // Grant types without an entry fall back to the raw enum name.
            return GrantType switch
            {
                OAuthGrantType.AuthorizationCode => "Authorization Code",
                OAuthGrantType.AuthorizationCodePKCE => "Authorization Code + PKCE",
                OAuthGrantType.ClientCredentials => "Client Credentials",
                OAuthGrantType.DeviceCode => "Device Code",
                _ => GrantType.ToString()
            };
        }
    }
}
