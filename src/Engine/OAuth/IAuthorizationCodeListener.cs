/*
 * Waits up to a timeout for an authorization code sent to a redirect URI; the result may be null.
 */
namespace Engine.OAuth;

public interface IAuthorizationCodeListener
{
    Task<string?> ListenForAuthorizationCodeAsync(
        string redirectUri,
        TimeSpan timeout);
}
