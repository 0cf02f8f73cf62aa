/*
 * Tests the OAuth client against LoopbackServer token endpoints. It covers the authorization code
 * grant with and without PKCE, client credentials, refresh, device code, error bodies, the
 * localhost code listener, the panel view model and the token manager. A fake code listener stands
 * in for the browser redirect, and the form bodies recorded at the token endpoint show which grant
 * and parameters were posted. Values that only appear in logs, such as the device user code or the
 * PKCE authorization URL, are read through a temporary log4net memory appender.
 */
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using API_Inspector.ViewModels;
using Engine;
using Engine.OAuth;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace Tests;

public class OAuthTests
{
    /// <summary>
    /// Returns the given code at once, or null for a flow that never gets one, and remembers the
    /// redirect URI it was asked to listen on.
    /// </summary>
    private sealed class CodeListener(string? code) : IAuthorizationCodeListener
    {
        public string? RedirectUri { get; private set; }

        public Task<string?> ListenForAuthorizationCodeAsync(string redirectUri, TimeSpan timeout)
        {
            RedirectUri = redirectUri;
            return Task.FromResult(code);
        }
    }

    /// <summary>
    /// Answers every request with the same JSON and status; the default body carries an access
    /// token, a refresh token and a one-hour expiry.
    /// </summary>
    private static LoopbackServer TokenEndpoint(string json = "{\"access_token\":\"at-1\",\"refresh_token\":\"rt-1\",\"expires_in\":3600}", int status = 200) =>
        new(_ => (status, "application/json", json));

    /// <summary>
    /// Parses the url-encoded form body of the recorded request at the given index.
    /// </summary>
    private static System.Collections.Specialized.NameValueCollection Form(LoopbackServer server, int index = 0) =>
        HttpUtility.ParseQueryString(server.Requests[index].Body);

    /// <summary>
    /// The redirect URI is only passed through, because the fake listener never opens it.
    /// </summary>
    private static OAuthConfig CodeConfig(LoopbackServer server, OAuthGrantType grantType) => new()
    {
        GrantType = grantType,
        AuthorizationUrl = server.Url + "/authorize",
        TokenUrl = server.Url + "/token",
        ClientId = "client",
        ClientSecret = "secret",
        RedirectUri = "http://127.0.0.1:9/callback"
    };

    [Fact]
    public async Task AuthorizationCodeFlow_ExchangesTheRedirectedCodeForAToken()
    {
        using var server = TokenEndpoint();
        var listener = new CodeListener("code-7");
        var config = CodeConfig(server, OAuthGrantType.AuthorizationCode);
        config.ExtraParameters = "{\"audience\":\"api\"}";

        var result = await new OAuthService(new HttpClient(), listener).AuthorizeAsync(config);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("at-1", result.AccessToken);
        Assert.Equal("rt-1", result.RefreshToken);
        // The listener is asked to wait on the configured redirect URI, and the exchange posts
        // that same URI along with the received code.
        Assert.Equal(config.RedirectUri, listener.RedirectUri);
        var form = Form(server);
        Assert.Equal("authorization_code", form["grant_type"]);
        Assert.Equal("code-7", form["code"]);
        Assert.Equal(config.RedirectUri, form["redirect_uri"]);

        // A missing code and an empty authorization URL both fail without a token request, which
        // the single recorded request confirms.
        Assert.False((await new OAuthService(new HttpClient(), new CodeListener(null)).AuthorizeAsync(config)).Success);
        config.AuthorizationUrl = string.Empty;
        Assert.False((await new OAuthService(new HttpClient(), listener).AuthorizeAsync(config)).Success);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task LocalhostListener_ReturnsTheCodeOfTheLoopbackRedirect()
    {
        // Same free-port probe as in LoopbackServer, so the real listener can bind the redirect
        // URI.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var redirectUri = $"http://127.0.0.1:{port}/callback";

        var codeTask = new LocalhostAuthorizationCodeListener().ListenForAuthorizationCodeAsync(redirectUri, TimeSpan.FromSeconds(10));
        // The short delay gives the listener time to start before the redirect request arrives.
        await Task.Delay(200);
        var page = await new HttpClient().GetAsync(redirectUri + "?code=abc&state=s");

        // The code is read from the redirect's query, which also carries a state parameter, and
        // the browser receives a 200 page.
        Assert.Equal("abc", await codeTask);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
    }

    [Fact]
    public async Task ClientCredentialsAndRefresh_PostTheirGrantsToTheTokenEndpoint()
    {
        using var server = TokenEndpoint();
        var service = new OAuthService(new HttpClient());
        var config = new OAuthConfig
        {
            GrantType = OAuthGrantType.ClientCredentials,
            TokenUrl = server.Url + "/token",
            ClientId = "client",
            ClientSecret = "secret",
            Scope = "read write"
        };

        var token = await service.AuthorizeAsync(config);
        // The refresh uses the refresh token from the first result, so the second recorded request
        // carries rt-1.
        var refreshed = await service.RefreshAsync(token, config);

        Assert.True(token.Success);
        Assert.True(refreshed.Success);
        Assert.Equal("client_credentials", Form(server, 0)["grant_type"]);
        // The scope is posted as one space-separated value.
        Assert.Equal("read write", Form(server, 0)["scope"]);
        Assert.Equal("refresh_token", Form(server, 1)["grant_type"]);
        Assert.Equal("rt-1", Form(server, 1)["refresh_token"]);

        // An expires_in given as text falls back to one hour.
        using var textExpiry = TokenEndpoint("{\"access_token\":\"a\",\"expires_in\":\"60\"}");
        config.TokenUrl = textExpiry.Url + "/token";
        Assert.True((await service.AuthorizeAsync(config)).Success);
    }

    [Fact]
    public async Task TokenEndpointErrors_GiveFailedResults()
    {
        var config = new OAuthConfig { GrantType = OAuthGrantType.ClientCredentials, ClientId = "c", ClientSecret = "s" };

        // A 200 response with an error field still fails, and the message joins the error and its
        // description with a colon.
        using (var errorBody = TokenEndpoint("{\"error\":\"invalid_client\",\"error_description\":\"bad secret\"}"))
        {
            config.TokenUrl = errorBody.Url + "/token";
            var result = await new OAuthService(new HttpClient()).AuthorizeAsync(config);
            Assert.False(result.Success);
            Assert.Equal("invalid_client: bad secret", result.ErrorMessage);
        }

        // A 500 with a non-JSON body fails and keeps the raw text.
        using (var serverError = TokenEndpoint("oops", 500))
        {
            config.TokenUrl = serverError.Url + "/token";
            var result = await new OAuthService(new HttpClient()).AuthorizeAsync(config);
            Assert.False(result.Success);
            Assert.Equal("oops", result.RawResponse);
        }
    }

    /// <summary>
    /// The messages that the Engine logs while the action runs: the Log view shows the same.
    /// </summary>
    private static async Task<List<string>> CaptureLogAsync(Func<Task> action)
    {
        // The appender goes on the root of the repository that OAuthService's assembly logs to, at
        // Debug level. Marking the repository configured lets log4net emit events, and removing
        // the appender in finally keeps later captures from collecting this test's messages.
        var memory = new MemoryAppender();
        var repository = (Hierarchy)LogManager.GetRepository(typeof(OAuthService).Assembly);
        var root = repository.Root;
        root.AddAppender(memory);
        root.Level = log4net.Core.Level.Debug;
        repository.Configured = true;
        try { await action(); }
        finally { root.RemoveAppender(memory); }
        return memory.GetEvents().Select(e => e.RenderedMessage ?? string.Empty).ToList();
    }

    [Fact]
    public async Task DeviceCodeFlow_ShowsTheUserCode_AndPollsUntilTheTokenIsIssued()
    {
        var polls = 0;
        // The device endpoint answers with interval 0 so polling does not wait; the token endpoint
        // returns authorization_pending twice and a token on the third poll, which the count of 3
        // checks.
        using var server = new LoopbackServer(r =>
        {
            if (r.PathAndQuery == "/device")
                return (200, "application/json", "{\"device_code\":\"d\",\"user_code\":\"U-1\",\"verification_uri\":\"http://127.0.0.1:9/device\",\"interval\":0}");
            return ++polls < 3
                ? (400, "application/json", "{\"error\":\"authorization_pending\"}")
                : (200, "application/json", "{\"access_token\":\"dev-token\"}");
        });
        OAuthTokenResult result = null!;

        var log = await CaptureLogAsync(async () => result = await new OAuthService(new HttpClient()).AuthorizeAsync(
            new OAuthConfig { GrantType = OAuthGrantType.DeviceCode, AuthorizationUrl = server.Url + "/device", TokenUrl = server.Url + "/token", ClientId = "c" }));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("dev-token", result.AccessToken);
        Assert.Equal(3, polls);
        // The verification URI and the user code reach the user only through the log.
        Assert.Contains(log, m => m.Contains("http://127.0.0.1:9/device") && m.Contains("U-1"));
    }

    [Fact]
    public async Task PkceFlow_SendsTheChallengeOfTheVerifierThatTheExchangeSends()
    {
        using var server = TokenEndpoint();
        var config = CodeConfig(server, OAuthGrantType.AuthorizationCodePKCE);
        OAuthTokenResult result = null!;

        var log = await CaptureLogAsync(async () =>
            result = await new OAuthService(new HttpClient(), new CodeListener("code-9")).AuthorizeAsync(config));

        Assert.True(result.Success, result.ErrorMessage);
        // The authorization URL is only visible in this log line, so it is cut after its prefix
        // and its query is parsed.
        var url = new Uri(log.Single(m => m.StartsWith("Authorization URL: "))["Authorization URL: ".Length..]);
        var query = HttpUtility.ParseQueryString(url.Query);
        Assert.Equal("S256", query["code_challenge_method"]);
        var verifier = Form(server)["code_verifier"]!;
        // The S256 challenge is the unpadded base64url of the SHA-256 of the ASCII verifier that
        // the token request posted, which shows that both requests used one verifier.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(challenge, query["code_challenge"]);
        Assert.Equal("code-9", Form(server)["code"]);
    }

    [Fact]
    public async Task OAuthPanel_GetsATokenOnceOAuthIsChosen_AndEnablesRefresh()
    {
        using var server = TokenEndpoint();
        var suite = new TestSuite(new TestRunner(), new FileTestRepository());
        var client = new RestApiClient();
        // The authorization view model shares the suite and client with the panel, and its
        // selected authentication type decides whether the panel may fetch a token.
        var authorization = new AuthorizationViewModel(client, suite, new ViewModelTests.RecordingRegionManager());
        suite.OAuthConfig = CodeConfig(server, OAuthGrantType.ClientCredentials);
        var panel = new OAuthPanelViewModel(suite, new OAuthService(new HttpClient(), new CodeListener("code-1")), client);
        var refreshChanged = 0;
        // Counts every CanExecuteChanged of the refresh command, and the exact count of 3 below
        // ties the test to how often the panel re-announces it.
        panel.RefreshTokenCommand.CanExecuteChanged += (_, _) => refreshChanged++;

        // Runs the command and polls for up to 5 s for either a token or an error, because the
        // command completes asynchronously.
        async Task GetTokenAsync()
        {
            panel.GetTokenCommand.Execute(null);
            for (var i = 0; i < 200 && !panel.HasToken && !panel.HasOAuthError; i++)
                await Task.Delay(25);
        }

        await GetTokenAsync();
        // Until OAuth2 is chosen, the panel refuses with this message and sends nothing, so the
        // first recorded request is the client-credentials one.
        Assert.Equal("OAuth is not enabled", panel.OAuthErrorMessage);
        authorization.SelectedAuthenticationType = AuthenticationType.OAuth2;
        await GetTokenAsync();
        Assert.Equal(string.Empty, panel.OAuthErrorMessage);
        // The obtained token is written into the suite's OAuth config.
        Assert.Equal("at-1", suite.OAuthConfig!.CurrentAccessToken);
        Assert.Equal("client_credentials", Form(server)["grant_type"]);

        // Only the authorization-code grants can refresh.
        panel.ClearTokenCommand.Execute(null);
        panel.OAuthConfig.GrantType = OAuthGrantType.AuthorizationCode;
        await GetTokenAsync();
        // After an authorization-code token, exchanged for the listener's code-1, refresh becomes
        // available.
        Assert.True(panel.RefreshTokenCommand.CanExecute(null));
        Assert.Equal(3, refreshChanged);

        var changed = new List<string?>();
        panel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        panel.RefreshTokenCommand.Execute(null);
        // The fourth notification marks the end of the refresh, by which time the preview and the
        // status message have been re-announced.
        for (var i = 0; i < 200 && refreshChanged < 4; i++)
            await Task.Delay(25);
        Assert.Contains(nameof(panel.TokenPreview), changed);
        Assert.Contains(nameof(panel.TokenStatusMessage), changed);

        // A cleared token is no longer sent.
        panel.ClearTokenCommand.Execute(null);
        await client.CallApiAsync(server.Url + "/api", "");
        // After clearing, the request goes out with no Authorization header, and the header
        // indexer gives null for an absent name.
        Assert.Null(server.Requests.Last().Headers["Authorization"]);
    }

    [Fact]
    public async Task TokenManager_RefreshesATokenThatIsExpiring()
    {
        using var server = TokenEndpoint("{\"access_token\":\"new\",\"expires_in\":3600}");
        var config = new OAuthConfig { TokenUrl = server.Url + "/token", ClientId = "c" };
        var manager = new OAuthTokenManager(new OAuthService(new HttpClient()));
        var changes = new List<TokenStateChange>();
        manager.TokenStateChanged += (_, e) => changes.Add(e.StateChange);

        // A token with an hour left is returned as it is, with no request to the endpoint.
        manager.SetToken(OAuthTokenResult.CreateSuccess("fresh", 3600, "rt"));
        Assert.Equal("fresh", (await manager.GetValidTokenAsync(config))!.AccessToken);
        Assert.Empty(server.Requests);

        // A 30-second lifetime counts as expiring, so the manager refreshes with rt and switches
        // to the new token.
        manager.SetToken(OAuthTokenResult.CreateSuccess("old", 30, "rt"));
        Assert.Equal("new", (await manager.GetValidTokenAsync(config))!.AccessToken);
        Assert.Equal("new", manager.GetAccessToken());
        // Each SetToken reports Obtained and the refresh reports Refreshed, in that order.
        Assert.Equal(new[] { TokenStateChange.Obtained, TokenStateChange.Obtained, TokenStateChange.Refreshed }, changes);
    }
}
