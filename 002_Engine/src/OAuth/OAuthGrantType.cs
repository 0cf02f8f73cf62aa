namespace Engine.OAuth;

/// <summary>
/// DeviceCode and AuthorizationCodePKCE always return a failure from AuthorizeAsync.
/// </summary>
public enum OAuthGrantType
{
    AuthorizationCode,
    AuthorizationCodePKCE,
    ClientCredentials,
    DeviceCode
}
