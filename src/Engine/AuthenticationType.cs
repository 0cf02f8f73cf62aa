/*
 * Authorization modes for a request: none, bearer token, basic credentials or OAuth 2.
 */
namespace Engine;

[Serializable]
public enum AuthenticationType
{
    None,
    BearerToken,
    BasicAuth,
    OAuth2
}
