namespace Engine.OAuth;

/// <summary>
/// The grant types that OAuthService.AuthorizeAsync runs.
/// </summary>
public enum OAuthGrantType
{
    AuthorizationCode,
    AuthorizationCodePKCE,
    ClientCredentials,
    DeviceCode
}
