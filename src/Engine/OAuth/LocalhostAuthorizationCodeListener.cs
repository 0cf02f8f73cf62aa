using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using log4net;

namespace Engine.OAuth
{
    /// <summary>
    /// Listens for OAuth authorization code redirect on localhost.
    /// Captures the code from the redirect URL and returns it to the caller.
    /// </summary>
    public class LocalhostAuthorizationCodeListener : IAuthorizationCodeListener
    {
        private static readonly ILog log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Starts listening for the OAuth authorization code.
        /// </summary>
        /// <param name="redirectUri">The redirect URI to listen on (e.g., http://localhost:8080/callback)</param>
        /// <param name="timeout">Maximum time to wait for the callback</param>
        /// <returns>The authorization code, or null if cancelled/timed out</returns>
        public async Task<string> ListenForAuthorizationCodeAsync(string redirectUri, TimeSpan timeout)
        {
            // Every failure, including prefix registration, Start, or writing the response, ends
            // in null, so callers cannot tell an error from a timeout or a missing code.
            try
            {
                // Parse the redirect URI to extract host and port
                Uri redirect;
                try
                {
                    // A relative or malformed URI throws here, and null is returned before any
                    // listener is started.
                    redirect = new Uri(redirectUri, UriKind.Absolute);
                }
                catch
                {
                    log.Error($"Invalid redirect URI: {redirectUri}");
                    return null;
                }

                // Ensure we have a proper URL prefix for HttpListener
                // HttpListener requires trailing slash for root path
                var prefixUrl = $"http://{redirect.Host}:{redirect.Port}{redirect.AbsolutePath}";
                if (!prefixUrl.EndsWith("/"))
                    prefixUrl += "/";

                log.Info($"Listening for authorization callback on {prefixUrl}");

                using (var listener = new HttpListener())
                {
                    listener.Prefixes.Add(prefixUrl);
                    listener.Start();

                    // Only one request is accepted. The first request to reach the prefix decides
                    // the result, and a request without a code gets a 400 with no second wait.
                    var contextTask = listener.GetContextAsync();
                    
                    // Wait for either the context or timeout
                    var completedTask = await Task.WhenAny(contextTask, Task.Delay(timeout));

                    if (completedTask != contextTask)
                    {
                        log.Warn("Authorization code listener timed out");
                        // The listener is stopped so the port is released before returning.
                        listener.Stop();
                        return null;
                    }

                    var context = await contextTask;
                    var code = ExtractAuthorizationCode(context.Request);

                    // Send response to browser
                    var response = context.Response;
                    if (!string.IsNullOrEmpty(code))
                    {
                        response.StatusCode = 200;
                        var successHtml = @"<html><body><h1>Authorization Successful</h1><p>You can now close this window and return to API Inspector.</p></body></html>";
                        // Disposing the writer flushes the page into the output stream, which must
                        // happen before response.Close sends it.
                        using (var streamWriter = new StreamWriter(response.OutputStream))
                        {
                            streamWriter.Write(successHtml);
                        }
                    }
                    else
                    {
                        response.StatusCode = 400;
                        var failureHtml = @"<html><body><h1>Authorization Failed</h1><p>No authorization code received. Please try again.</p></body></html>";
                        using (var streamWriter = new StreamWriter(response.OutputStream))
                        {
                            streamWriter.Write(failureHtml);
                        }
                    }

                    response.Close();
                    listener.Stop();

                    return code;
                }
            }
            catch (Exception ex)
            {
                log.Error("Authorization code listener failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Extracts the authorization code from the HTTP request.
        /// </summary>
        private string ExtractAuthorizationCode(HttpListenerRequest request)
        {
            try
            {
                // The query keeps its leading '?', which ParseQueryString skips.
                var query = request.Url?.Query;
                if (string.IsNullOrEmpty(query))
                    return null;

                // Parse query parameters
                var queryParams = HttpUtility.ParseQueryString(query);
                // When there is no code, an error parameter is only logged and null is returned,
                // so the caller sees the same result as an empty callback.
                var code = queryParams["code"];

                // Check for error response
                if (string.IsNullOrEmpty(code))
                {
                    var error = queryParams["error"];
                    if (!string.IsNullOrEmpty(error))
                    {
                        log.Warn($"Authorization server returned error: {error}");
                    }
                }

                return code;
            }
            catch (Exception ex)
            {
                log.Error("Failed to extract authorization code from request", ex);
                return null;
            }
        }
    }
}
