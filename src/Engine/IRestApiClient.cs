/*
 * Contract for a client that sends a body to a URL with an HttpAction and returns the reply as
 * text, with GET and formatted output by default. Setters switch authorization between none,
 * basic, bearer and OAuth, and set headers and HTTP version.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Engine
{
    public interface IRestApiClient
    {
        Task<string> CallApiAsync(string url, string content, HttpAction action = HttpAction.GET, bool formatOutput = true);
        Task<string> TraceAsync(string url);
        TestContext? LastTestContext { get; }
        void SetUsernamePassword(string username, string password);
        void SetAuthorizationNone();
        void SetBearerToken(string token);
        void SetOAuthToken(string accessToken);
        void SetHeaders(IReadOnlyList<(string Name, string Value)> headers);
        void SetHttpVersion(HttpVersionOption version);
    }
}
