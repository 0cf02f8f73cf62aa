/*
 * Loads a pasted curl command into the shared suite. CreateTest calls CurlCommandParser.TryParse,
 * which tokenizes the text like a shell and reads the options after the leading curl word. It then
 * fills in a default method and reads the query parameters from the URL. Only after a successful
 * parse does CreateTest clear the suite's tests and replace its headers, query parameters, URL,
 * body and method. It keeps the suite's HTTP version and then navigates MainRegion to Request.
 */
using System.Text;
using System.Windows;
using Engine;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation.Regions;

namespace API_Inspector.ViewModels
{
    /// <summary>
    /// Turns a pasted curl command into the current suite (URL, method, headers, body and query
    /// parameters) and opens the Request view. A text that is not a curl command is refused with
    /// ErrorMessage and leaves the suite as it was.
    /// </summary>
    public class ImportCurlViewModel : BindableBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ImportCurlViewModel));
        private readonly ITestSuite _testSuite;
        private readonly IRegionManager _regionManager;
        private string _curlText = string.Empty;
        private string _errorMessage = string.Empty;

        public ImportCurlViewModel(ITestSuite testSuite, IRegionManager regionManager)
        {
            _testSuite = testSuite ?? throw new ArgumentNullException(nameof(testSuite));
            _regionManager = regionManager ?? throw new ArgumentNullException(nameof(regionManager));
            PasteCommand = new DelegateCommand(Paste);
            CreateTestCommand = new DelegateCommand(CreateTest);
        }

        public string CurlText
        {
            get => _curlText;
            set => SetProperty(ref _curlText, value ?? string.Empty);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public DelegateCommand PasteCommand { get; }
        public DelegateCommand CreateTestCommand { get; }

        private void Paste()
        {
            if (Clipboard.ContainsText())
                CurlText = Clipboard.GetText();
        }

        private void CreateTest()
        {
            if (!CurlCommandParser.TryParse(CurlText, out var request, out var error))
            {
                ErrorMessage = error;
                return;
            }

            // Parsing has already succeeded here, so an unexpected suite type throws instead of
            // setting ErrorMessage.
            if (_testSuite is not TestSuite suite)
                throw new InvalidOperationException("Expected shared TestSuite instance.");

            // Clears the message left by an earlier failed attempt before the suite is changed.
            ErrorMessage = string.Empty;
            suite.ClearTests();
            suite.SetHeaders(request.Headers);
            suite.SetQueryParams(request.QueryParams);
            // Passes the suite's own HttpVersion back, so the import keeps it unchanged.
            suite.Settings(request.Url, request.Body, request.Action, log, suite.HttpVersion);
            log.Info($"Test created from curl: {request.Action} {request.Url}");
            _regionManager.RequestNavigate("MainRegion", "Request");
        }
    }

    public sealed record CurlRequest(
        string Url,
        HttpAction Action,
        IReadOnlyList<(string Name, string Value)> Headers,
        string Body,
        IReadOnlyList<(bool Enabled, string Key, string Value)> QueryParams);

    /// <summary>
    /// Reads the curl commands that ShellViewModel.BuildCurlCommand writes (-X, --header, --data,
    /// double-quoted URL, single-quoted values with '\'' for a quote), plus -H, -d, --request,
    /// --url, --data-raw and --data-binary. Other options are passed over.
    /// </summary>
    public static class CurlCommandParser
    {
        public static bool TryParse(string text, out CurlRequest request, out string error)
        {
            // Stays null on every failure path, so callers may read it only when TryParse returns
            // true.
            request = null!;
            if (!TryTokenize(text ?? string.Empty, out var tokens, out error))
                return false;
            // Empty or blank text gives zero tokens and is refused here. The first word is
            // compared ignoring case, so "CURL" is accepted.
            if (tokens.Count == 0 || !string.Equals(tokens[0], "curl", StringComparison.OrdinalIgnoreCase))
            {
                error = "The text is not a curl command.";
                return false;
            }

            string? method = null;
            string? url = null;
            var body = new List<string>();
            var headers = new List<(string Name, string Value)>();
            for (var i = 1; i < tokens.Count; i++)
            {
                var token = tokens[i];
                // An option that is the last token has no value, so its when guard fails. It falls
                // to default, where its leading dash keeps it from being taken as the URL.
                var hasValue = i + 1 < tokens.Count;
                switch (token)
                {
                    case "-X" or "--request" when hasValue:
                        // A later -X or --request replaces an earlier one.
                        method = tokens[++i];
                        break;
                    case "-H" or "--header" when hasValue:
                        var header = tokens[++i];
                        // Splits at the first colon so the value keeps any later colons:
                        // "Authorization: Basic a:b" gives the value "Basic a:b". A header with no
                        // colon, or one that starts with a colon, is dropped.
                        var colon = header.IndexOf(':');
                        if (colon > 0)
                            headers.Add((header[..colon].Trim(), header[(colon + 1)..].TrimStart()));
                        break;
                    case "-d" or "--data" or "--data-raw" or "--data-binary" when hasValue:
                        // Each data option adds one piece, and the pieces are joined with "&"
                        // below: -d a=1 -d b=2 gives the body "a=1&b=2".
                        body.Add(tokens[++i]);
                        break;
                    case "--url" when hasValue:
                        url = tokens[++i];
                        break;
                    default:
                        // Only the first bare word becomes the URL. A --url option always
                        // overwrites it, even after a bare word.
                        if (!token.StartsWith('-'))
                            url ??= token;
                        break;
                }
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                error = "The curl command has no URL.";
                return false;
            }

            // Like curl, a body without -X means POST.
            method ??= body.Count > 0 ? "POST" : "GET";
            // The match ignores case, so "post" works; which methods are accepted depends on the
            // HttpAction members.
            if (!Enum.TryParse<HttpAction>(method, true, out var action))
            {
                error = $"Unsupported HTTP method '{method}'.";
                return false;
            }

            // The URL keeps its query string, and its parameters are also copied out as separate
            // entries.
            request = new CurlRequest(url, action, headers, string.Join("&", body), ParseQuery(url));
            error = string.Empty;
            return true;
        }

        private static List<(bool Enabled, string Key, string Value)> ParseQuery(string url)
        {
            // Takes the text after the first '?' and drops any fragment. "/p?a=1&b=x%20y#top"
            // gives (a, "1") and (b, "x y"), both enabled. A pair without '=' gets an empty value.
            var query = url.IndexOf('?') is var start and >= 0 ? url[(start + 1)..] : string.Empty;
            query = query.Split('#')[0];
            return query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .Select(parts => (true, Uri.UnescapeDataString(parts[0]), parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty))
                .ToList();
        }

        /// <summary>
        /// Splits like a POSIX shell: single quotes keep everything, double quotes take \\ \" and
        /// \n (a line break, as BuildCurlCommand writes it), a backslash at a line end continues
        /// the line.
        /// </summary>
        private static bool TryTokenize(string text, out List<string> tokens, out string error)
        {
            tokens = new List<string>();
            error = string.Empty;
            var current = new StringBuilder();
            var inToken = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // A backslash before LF or CRLF is skipped along with the break. Together with the
                // loop's i++, this moves past all two or three characters, so a command split over
                // several lines reads as one.
                if (c == '\\' && i + 1 < text.Length && (text[i + 1] == '\n' || text[i + 1] == '\r'))
                {
                    i += text[i + 1] == '\r' && i + 2 < text.Length && text[i + 2] == '\n' ? 2 : 1;
                }
                else if (char.IsWhiteSpace(c))
                {
                    // A token is added only if one is open, so runs of whitespace make no empty
                    // tokens. A quoted '' still makes an empty token because it sets inToken.
                    if (inToken)
                        tokens.Add(current.ToString());
                    current.Clear();
                    inToken = false;
                }
                else if (c == '\'')
                {
                    // Single quotes have no escapes. 'it'\''s' still gives it's, because the
                    // closing quote, the escaped quote and the reopened quote all join one token
                    // when no whitespace separates them.
                    var end = text.IndexOf('\'', i + 1);
                    if (end < 0)
                        return Unterminated(out error);
                    current.Append(text, i + 1, end - i - 1);
                    inToken = true;
                    i = end;
                }
                else if (c == '"')
                {
                    inToken = true;
                    for (i++; i < text.Length && text[i] != '"'; i++)
                    {
                        // Inside double quotes, \n becomes a line break and any other escaped
                        // character is kept without its backslash, so \" gives ".
                        if (text[i] == '\\' && i + 1 < text.Length)
                            current.Append(text[++i] == 'n' ? '\n' : text[i]);
                        else
                            current.Append(text[i]);
                    }

                    // The inner loop stops on the closing quote, and the outer i++ steps past it.
                    // Reaching the end of the text means no closing quote was found.
                    if (i >= text.Length)
                        return Unterminated(out error);
                }
                else if (c == '\\' && i + 1 < text.Length)
                {
                    // Outside quotes, a backslash keeps the next character as it is. A lone
                    // backslash at the very end falls through to the last branch and is kept.
                    current.Append(text[++i]);
                    inToken = true;
                }
                else
                {
                    current.Append(c);
                    inToken = true;
                }
            }

            // Adds the last token, which no whitespace followed.
            if (inToken)
                tokens.Add(current.ToString());
            return true;
        }

        private static bool Unterminated(out string error)
        {
            error = "The curl command has an unterminated quote.";
            return false;
        }
    }
}
