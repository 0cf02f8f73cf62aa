/*
 * Sends one HTTP request per call and turns the response into a TestContext. The Set* methods only
 * store authentication, headers and HTTP version in fields that every later call reads, so they
 * must run before the request they should affect and stay in force after it. Each call resolves
 * placeholders, builds a fresh request and a fresh HttpClient whose handler reads the proxy
 * settings anew, then records the result in LastTestContext and the raw response in the static
 * field. CallApiAsync wraps text content for this path and can indent a JSON reply.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using log4net;

namespace Engine
{
    /// <summary>
    /// Sends the requests of the suite. Placeholders in URL, body and headers are resolved before
    /// each call: "{{$env.NAME}}" and "{{$credentials.key}}" through the resolvers, any other
    /// "{{name}}" through the variable store. The proxy comes from the credentials key "proxy".
    /// </summary>
    public class RestApiClient : IRestApiClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RestApiClient));

        /// <summary>
        /// The response of the last call made by any client, kept for the HAR export.
        /// </summary>
        public static HttpResponseMessage? response;

        /// <summary>
        /// Read again on every request for the "proxy" value, so a changed setting applies from the
        /// next call on.
        /// </summary>
        private readonly ICredentialsStore? _credentialsStore;
        private readonly IVariableStore? _variableStore;
        /// <summary>
        /// Fixed at construction: the environment resolver always, the credentials one only when a
        /// store was passed, so without a store "{{$credentials.x}}" stays as written.
        /// </summary>
        private readonly IReadOnlyList<IPlaceholderResolver> _resolvers;
        private IReadOnlyList<(string Name, string Value)> _headers = Array.Empty<(string, string)>();
        private AuthenticationType _authenticationType = AuthenticationType.None;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _token = string.Empty;
        private HttpVersionOption _httpVersion = HttpVersionOption.Auto;

        public RestApiClient() : this(null, VariableStore.Current)
        {
        }

        public RestApiClient(ICredentialsStore? credentialsStore) : this(credentialsStore, VariableStore.Current)
        {
        }

        public RestApiClient(ICredentialsStore? credentialsStore, IVariableStore? variableStore)
        {
            _credentialsStore = credentialsStore;
            _variableStore = variableStore;
            _resolvers = PlaceholderResolvers.Create(credentialsStore);
        }

        public TestContext? LastTestContext { get; private set; }

        public void SetUsernamePassword(string username, string password)
        {
            _authenticationType = AuthenticationType.BasicAuth;
            // A null username or password counts as empty, so username "a" with a null password
            // still sends Basic credentials for "a:".
            _username = username ?? string.Empty;
            _password = password ?? string.Empty;
        }

        public void SetAuthorizationNone() => _authenticationType = AuthenticationType.None;

        public void SetBearerToken(string token)
        {
            _authenticationType = AuthenticationType.BearerToken;
            _token = token ?? string.Empty;
        }

        public void SetOAuthToken(string accessToken)
        {
            _authenticationType = AuthenticationType.OAuth2;
            _token = accessToken ?? string.Empty;
        }

        public void SetHeaders(IReadOnlyList<(string Name, string Value)> headers) =>
            _headers = headers?.ToList() ?? new List<(string, string)>();

        public void SetHttpVersion(HttpVersionOption version) => _httpVersion = version;

        /// <summary>
        /// Returns the response body, indented when it is JSON and formatOutput is set. A call that
        /// fails is logged, leaves LastTestContext null and throws on to the caller.
        /// </summary>
        public async Task<string> CallApiAsync(string url, string content, HttpAction action = HttpAction.GET, bool formatOutput = true)
        {
            try
            {
                // The body is marked as UTF-8 JSON here; CallApiForTestAsync copies that content
                // type onto the resolved body it sends.
                using var body = new StringContent(content ?? string.Empty, Encoding.UTF8, "application/json");
                var context = await CallApiForTestAsync(url, body, action);
                return formatOutput ? FormatJson(context.Body) : context.Body;
            }
            catch (Exception ex)
            {
                log.Error($"{action} {url} failed", ex);
                // Cleared so that the response of an earlier call cannot be read as the result of
                // this failed one.
                LastTestContext = null;
                throw;
            }
        }

        public Task<string> TraceAsync(string url) => CallApiAsync(url, string.Empty, HttpAction.TRACE, false);

        /// <summary>
        /// Sends one request and returns its response as a TestContext; throws when the call itself
        /// fails. The content is sent for every method but GET, HEAD and TRACE.
        /// </summary>
        public async Task<TestContext> CallApiForTestAsync(string url, HttpContent content, HttpAction action)
        {
            var resolvedUrl = Resolve(url);
            using var request = new HttpRequestMessage(new HttpMethod(action.ToString()), resolvedUrl);
            // GET, HEAD and TRACE go without a body even when content is passed; every other
            // method sends the resolved text.
            if (content != null && action is not (HttpAction.GET or HttpAction.HEAD or HttpAction.TRACE))
            {
                var text = await content.ReadAsStringAsync();
                // The text is resolved and re-wrapped, then the caller's content type is copied
                // over the default that StringContent sets, so for example application/json;
                // charset=utf-8 survives.
                var resolved = new StringContent(Resolve(text), Encoding.UTF8);
                resolved.Headers.ContentType = content.Headers.ContentType;
                request.Content = resolved;
            }

            foreach (var (name, value) in _headers)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                var headerName = Resolve(name.Trim());
                var headerValue = Resolve(value ?? string.Empty);
                // Content-* headers belong to the body's own header collection, so they are set
                // there; a request without a body, such as a GET, drops them.
                if (headerName.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (request.Content == null)
                        continue;
                    // Remove comes before add so that the user's value replaces, rather than
                    // joins, one already present, such as the Content-Type copied above.
                    request.Content.Headers.Remove(headerName);
                    request.Content.Headers.TryAddWithoutValidation(headerName, headerValue);
                }
                else
                {
                    request.Headers.Remove(headerName);
                    request.Headers.TryAddWithoutValidation(headerName, headerValue);
                }
            }

            // Runs after the custom headers, so Basic, or Bearer with a non-empty token,
            // overwrites an "Authorization" header set by the user; with None or an empty token
            // the user's header is sent.
            ApplyAuthorization(request);
            ApplyHttpVersion(request);

            log.Info($"{action} {resolvedUrl}");
            // A new client and handler per request means no connection is reused between calls,
            // and disposing the client here also disposes the handler.
            using var client = new HttpClient(CreateHandler());
            var stopwatch = Stopwatch.StartNew();
            // SendAsync does not throw on 4xx or 5xx statuses; they arrive here as normal
            // responses and end up in StatusCode.
            var httpResponse = await client.SendAsync(request);
            var bytes = await httpResponse.Content.ReadAsByteArrayAsync();
            stopwatch.Stop();

            var mediaType = httpResponse.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // Text bodies are decoded as UTF-8 whatever charset the server names; others are
            // Base64-encoded after the prefix, so the three bytes 1, 2, 3 become "BASE64:AQID".
            var context = new TestContext
            {
                StatusCode = (int)httpResponse.StatusCode,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                ContentType = mediaType,
                Body = IsText(mediaType, bytes)
                    ? Encoding.UTF8.GetString(bytes)
                    : "BASE64:" + Convert.ToBase64String(bytes)
            };

            response = httpResponse;
            LastTestContext = context;
            log.Info($"{context.StatusCode} in {context.ResponseTimeMs} ms, {bytes.Length} bytes");
            return context;
        }

        private string Resolve(string text) => PlaceholderResolvers.ResolveText(text, _resolvers, _variableStore);

        private void ApplyAuthorization(HttpRequestMessage request)
        {
            switch (_authenticationType)
            {
                case AuthenticationType.BasicAuth:
                    // The login is "username:password" in UTF-8, then Base64; "a" and "b" give
                    // "a:b" and the header "Basic YTpi".
                    var login = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_username}:{_password}"));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", login);
                    break;
                case AuthenticationType.BearerToken:
                case AuthenticationType.OAuth2:
                    // An empty or blank token sends no Authorization header at all, rather than a
                    // bare "Bearer".
                    if (!string.IsNullOrWhiteSpace(_token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                    break;
            }
        }

        /// <summary>
        /// Auto leaves the version to HttpClient; HTTP/2 and HTTP/3 fall back to a lower version
        /// when the server does not offer them.
        /// </summary>
        private void ApplyHttpVersion(HttpRequestMessage request)
        {
            switch (_httpVersion)
            {
                case HttpVersionOption.Http11:
                    request.Version = HttpVersion.Version11;
                    request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                    break;
                case HttpVersionOption.Http20:
                    request.Version = HttpVersion.Version20;
                    request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
                    break;
                case HttpVersionOption.Http30:
                    request.Version = HttpVersion.Version30;
                    request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
                    break;
            }
        }

        /// <summary>
        /// With no store or no "proxy" value, UseProxy is false and the connection is direct.
        /// UseProxy with UseSystemProxy leaves Proxy null, so the handler takes the system proxy.
        /// UseProxy with a non-blank ProxyUrl uses that address, and with a blank one it also falls
        /// back to the system proxy.
        /// </summary>
        private HttpClientHandler CreateHandler()
        {
            var proxy = _credentialsStore?.GetValue<ProxySettings>("proxy");
            // Decompression for every supported encoding means compressed replies reach IsText and
            // the Base64 step already decoded.
            var handler = new HttpClientHandler { UseProxy = proxy?.UseProxy == true, AutomaticDecompression = DecompressionMethods.All };
            if (proxy?.UseProxy == true && !proxy.UseSystemProxy && !string.IsNullOrWhiteSpace(proxy.ProxyUrl))
            {
                var webProxy = new WebProxy(proxy.ProxyUrl);
                if (!string.IsNullOrWhiteSpace(proxy.ProxyUsername))
                    webProxy.Credentials = new NetworkCredential(proxy.ProxyUsername, proxy.ProxyPassword);
                handler.Proxy = webProxy;
            }

            return handler;
        }

        /// <summary>
        /// Text media types, and bodies without a type that decode as UTF-8, stay text.
        /// </summary>
        private static bool IsText(string mediaType, byte[] bytes)
        {
            // With no declared type, the body counts as binary as soon as it holds one zero byte:
            // "hello" stays text, while the bytes 104, 0, 105 become Base64.
            if (mediaType.Length == 0)
                return !bytes.Contains((byte)0);
            // Substring matches also catch suffixed types, so "application/problem+json" and
            // "image/svg+xml" count as text.
            return mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("json", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("xml", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("javascript", StringComparison.OrdinalIgnoreCase)
                || mediaType.Contains("x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatJson(string body)
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (JsonException)
            {
                return body;
            }
        }
    }
}
