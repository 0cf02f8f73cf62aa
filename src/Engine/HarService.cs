/*
 * Turns one request and its response into a HAR document, and reads the first entry of a HAR
 * document back into request settings plus a recorded response. Export takes the URL, method,
 * headers, body and enabled query rows from the suite, and status, body and timing from the
 * response context. It takes the header lists from the HttpResponseMessage and wraps one entry in
 * one page, both tied by the id "page_1". Import deserializes the JSON and checks log, version,
 * entries, request, URL and method in that order, each failure raising InvalidOperationException.
 * It then rebuilds headers, query rows, body and response.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using log4net;

namespace Engine;

public sealed class HarService
{
    /// <summary>
    /// Only ExportToHarJson passes these options; ImportFromHar deserializes with the defaults, so
    /// case-insensitive matching does not apply there. Omitting nulls keeps fields such as PostData
    /// out of the output when they were never set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    private static readonly ILog log = LogManager.GetLogger(typeof(HarService));

    /// <summary>
    /// A null suite raises ArgumentNullException, while a missing context or response raises
    /// InvalidOperationException asking for a request to be run first.
    /// </summary>
    public HarFile ExportToHar(ITestSuite testSuite, TestContext testContext, HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(testSuite);

        if (testContext is null)
            throw new InvalidOperationException("No response context found. Run a request before exporting HAR.");

        if (response is null)
            throw new InvalidOperationException("No HTTP response found. Run a request before exporting HAR.");

        // This is the moment of export, not of the request; the entry and the page share it.
        var startedAt = DateTimeOffset.UtcNow;
        // The request URL already holds the query that the parameter table writes into it.
        var requestUrl = testSuite.RequestUrl ?? string.Empty;
        var requestBody = testSuite.RequestBody ?? string.Empty;
        var responseBody = testContext.Body ?? string.Empty;

        // Falls back to application/json when the suite has no usable Content-Type header.
        var requestContentType = GetRequestContentType(testSuite.Headers);
        var responseContentType = string.IsNullOrWhiteSpace(testContext.ContentType)
            ? "text/plain"
            : testContext.ContentType;

        // Headers with blank names are dropped and null values become empty strings.
        var requestHeaders = testSuite.Headers
            .Where(h => !string.IsNullOrWhiteSpace(h.Name))
            .Select(h => new HarHeader
            {
                Name = h.Name,
                Value = h.Value ?? string.Empty
            })
            .ToList();

        var responseHeaders = new List<HarHeader>();
        // Each value of a multi-valued header becomes its own HAR header, so two Set-Cookie values
        // give two entries with the same name.
        foreach (var header in response.Headers)
        {
            foreach (var value in header.Value)
            {
                responseHeaders.Add(new HarHeader
                {
                    Name = header.Key,
                    Value = value ?? string.Empty
                });
            }
        }

        // Content headers such as Content-Type sit on HttpContent rather than in response.Headers,
        // so they are gathered here and appended after the response headers.
        if (response.Content is not null)
        {
            foreach (var header in response.Content.Headers)
            {
                foreach (var value in header.Value)
                {
                    responseHeaders.Add(new HarHeader
                    {
                        Name = header.Key,
                        Value = value ?? string.Empty
                    });
                }
            }
        }

        var queryParameters = BuildQueryParameters(requestUrl, testSuite.QueryParams);

        // HeadersSize -1 marks the size as unknown; BodySize counts UTF-8 bytes, so a body "é"
        // gives 2.
        var harRequest = new HarRequest
        {
            Method = testSuite.SelectedAction.ToString(),
            Url = requestUrl,
            HttpVersion = ToHarRequestHttpVersion(testSuite.HttpVersion),
            Headers = requestHeaders,
            QueryString = queryParameters,
            HeadersSize = -1,
            BodySize = Encoding.UTF8.GetByteCount(requestBody)
        };

        // A blank or whitespace body leaves PostData null, which the serializer options then omit.
        if (!string.IsNullOrWhiteSpace(requestBody))
        {
            harRequest.PostData = new HarPostData
            {
                MimeType = requestContentType,
                Text = requestBody
            };
        }

        var responseReasonPhrase = response.ReasonPhrase ?? string.Empty;
        // The response side formats Major.Minor, so an HTTP/2 response reads "HTTP/2.0", while the
        // request side uses the fixed strings from ToHarRequestHttpVersion.
        var responseHttpVersion = $"HTTP/{response.Version.Major}.{response.Version.Minor}";

        var harResponse = new HarResponse
        {
            Status = testContext.StatusCode,
            StatusText = responseReasonPhrase,
            HttpVersion = responseHttpVersion,
            Headers = responseHeaders,
            Content = new HarContent
            {
                Size = Encoding.UTF8.GetByteCount(responseBody),
                MimeType = responseContentType,
                Text = responseBody
            },
            RedirectUrl = string.Empty,
            HeadersSize = -1,
            BodySize = Encoding.UTF8.GetByteCount(responseBody)
        };

        // A negative time is clamped to 0, and all of it is booked as wait, with send and receive
        // set to 0.
        var totalMs = testContext.ResponseTimeMs < 0 ? 0 : testContext.ResponseTimeMs;

        // PageRef must equal the page Id written below.
        var harEntry = new HarEntry
        {
            PageRef = "page_1",
            StartedDateTime = startedAt,
            Time = totalMs,
            Request = harRequest,
            Response = harResponse,
            Timings = new HarTimings
            {
                Send = 0,
                Wait = totalMs,
                Receive = 0
            },
            Cache = new HarCache()
        };

        // Uses "1.0.0" when the assembly carries no version.
        var versionString = typeof(HarService).Assembly.GetName().Version?.ToString() ?? "1.0.0";

        return new HarFile
        {
            Log = new HarLog
            {
                Version = "1.2",
                Creator = new HarCreator
                {
                    Name = "API Inspector",
                    Version = versionString
                },
                Pages = new List<HarPage>
                {
                    new()
                    {
                        StartedDateTime = startedAt,
                        Id = "page_1",
                        Title = requestUrl,
                        PageTimings = new HarPageTimings
                        {
                            OnContentLoad = -1,
                            OnLoad = totalMs
                        }
                    }
                },
                Entries = new List<HarEntry> { harEntry }
            }
        };
    }

    /// <summary>
    /// Same checks and exceptions as ExportToHar, with the result written as indented JSON.
    /// </summary>
    public string ExportToHarJson(ITestSuite testSuite, TestContext testContext, HttpResponseMessage response)
    {
        var har = ExportToHar(testSuite, testContext, response);
        return JsonSerializer.Serialize(har, JsonOptions);
    }

    /// <summary>
    /// Only the first entry is read; any further entries are ignored.
    /// </summary>
    public HarImportResult ImportFromHar(string json)
    {
        log.Info("Starting HAR import parsing.");

        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidOperationException("HAR content is empty.");

        HarFile? harFile;
        try
        {
            // Deserialize returns null for the JSON literal null, which the log check below turns
            // into the missing-log error.
            harFile = JsonSerializer.Deserialize<HarFile>(json);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Invalid HAR JSON.", ex);
        }

        if (harFile?.Log is null)
            throw new InvalidOperationException("HAR file is missing the log object.");

        if (string.IsNullOrWhiteSpace(harFile.Log.Version))
            throw new InvalidOperationException("HAR log version is missing.");

        if (harFile.Log.Entries is null || harFile.Log.Entries.Count == 0)
            throw new InvalidOperationException("HAR file does not contain any entries.");

        var entry = harFile.Log.Entries[0];
        var request = entry.Request;

        if (request is null)
            throw new InvalidOperationException("HAR entry does not contain a request.");

        if (string.IsNullOrWhiteSpace(request.Url))
            throw new InvalidOperationException("HAR request URL is missing.");

        // Matches the method against HttpAction names ignoring case, so "get" and "GET" both
        // parse.
        if (!Enum.TryParse<HttpAction>(request.Method, true, out var action))
            throw new InvalidOperationException($"Unsupported HTTP method '{request.Method}'.");

        var headers = (request.Headers ?? new List<HarHeader>())
            .Where(h => !string.IsNullOrWhiteSpace(h.Name))
            .Select(h => (h.Name, h.Value ?? string.Empty))
            .ToList();

        var queryParams = BuildImportQueryParameters(request);

        // Text wins over form params; with no text, params are joined as a form body, e.g. name "a
        // b" and value "1&2" give "a%20b=1%262".
        var body = string.Empty;
        if (request.PostData is not null)
        {
            if (!string.IsNullOrWhiteSpace(request.PostData.Text))
            {
                body = request.PostData.Text;
            }
            else
            {
                var postParams = request.PostData.Params;
                if (postParams is not null && postParams.Count > 0)
                {
                    body = string.Join("&",
                        request.PostData.Params.Select(p =>
                            Uri.EscapeDataString(p.Name ?? string.Empty) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
                }
            }
        }

        var response = entry.Response;
        // Uses entry.Time when positive, else timings.wait clamped at 0; Time 0 with Wait -1 gives
        // 0.
        var responseTime = entry.Time > 0
            ? entry.Time
            : Math.Max(0, entry.Timings?.Wait ?? 0);

        // A missing response yields status 0 with empty content type and body.
        var importedResponse = new HarImportedResponse(
            response?.Status ?? 0,
            response?.Content?.MimeType ?? string.Empty,
            response?.Content?.Text ?? string.Empty,
            responseTime);

        // The query is removed here because it travels separately in the query rows.
        var baseUrl = StripQueryAndFragment(request.Url);

        log.Info($"HAR import parsed first entry: method={action}, url={baseUrl}, status={importedResponse.StatusCode}, bodyLength={importedResponse.Body.Length}");

        return new HarImportResult(
            baseUrl,
            action,
            body,
            headers,
            queryParams,
            importedResponse);
    }

    /// <summary>
    /// Names and values are written percent-encoded as the suite's URL carries them, so the import's
    /// decoding gives back the same text.
    /// </summary>
    private static List<HarQueryParameter> BuildQueryParameters(string requestUrl, IReadOnlyList<(bool Status, string Name, string Value)> queryParams)
    {
        var result = new List<HarQueryParameter>();

        // Only enabled rows with non-blank names are kept. If none are left, the query is read
        // from the URL instead; for example, with every row disabled, "?a=1" still gives a=1.
        if (queryParams is not null && queryParams.Count > 0)
        {
            result.AddRange(queryParams
                .Where(q => q.Status && !string.IsNullOrWhiteSpace(q.Name))
                .Select(q => new HarQueryParameter
                {
                    Name = TestSuite.EncodeQueryPart(q.Name),
                    Value = TestSuite.EncodeQueryPart(q.Value)
                }));
        }

        if (result.Count > 0)
            return result;

        // ParseQueryFromUrl returns decoded text, so it is encoded again to match the rows above.
        return ParseQueryFromUrl(requestUrl)
            .Select(q => new HarQueryParameter { Name = TestSuite.EncodeQueryPart(q.Name), Value = TestSuite.EncodeQueryPart(q.Value) })
            .ToList();
    }

    /// <summary>
    /// Every imported row is marked enabled. HAR query entries are decoded, and the URL is parsed
    /// only when the HAR query list gives no named entries.
    /// </summary>
    private static List<(bool Status, string Name, string Value)> BuildImportQueryParameters(HarRequest request)
    {
        var result = (request.QueryString ?? new List<HarQueryParameter>())
            .Where(q => !string.IsNullOrWhiteSpace(q.Name))
            .Select(q => (true, DecodeHarComponent(q.Name), DecodeHarComponent(q.Value ?? string.Empty)))
            .ToList();

        if (result.Count > 0)
            return result;

        return ParseQueryFromUrl(request.Url)
            .Select(q => (true, q.Name, q.Value))
            .ToList();
    }

    private static List<(string Name, string Value)> ParseQueryFromUrl(string? url)
    {
        var values = new List<(string Name, string Value)>();

        if (string.IsNullOrWhiteSpace(url))
            return values;

        // Tries absolute first, then relative; any other input yields no pairs.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && !Uri.TryCreate(url, UriKind.Relative, out uri))
        {
            return values;
        }

        string query;
        if (uri.IsAbsoluteUri)
        {
            query = uri.Query;
        }
        else
        {
            // A relative Uri exposes no Query, so the text is cut by hand, e.g. "/items?x=1#top"
            // gives "?x=1".
            var queryStart = url.IndexOf('?');
            query = queryStart >= 0 ? url.Substring(queryStart) : string.Empty;
            var fragmentStart = query.IndexOf('#');
            if (fragmentStart >= 0)
                query = query.Substring(0, fragmentStart);
        }

        if (string.IsNullOrEmpty(query))
            return values;

        // TrimStart removes every leading '?', not just one.
        var trimmed = query.TrimStart('?');
        if (string.IsNullOrWhiteSpace(trimmed))
            return values;

        // Empty segments such as the gap in "a=1&&b=2" are skipped.
        var parts = trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            // The split is at the first '=', so "a=b=c" gives name "a" and value "b=c"; a part
            // with no '=' such as "flag" gives an empty value.
            var index = part.IndexOf('=');
            if (index < 0)
            {
                var name = DecodeHarComponent(part);
                if (!string.IsNullOrWhiteSpace(name))
                    values.Add((name, string.Empty));
                continue;
            }

            var paramName = DecodeHarComponent(part.Substring(0, index));
            var value = DecodeHarComponent(part.Substring(index + 1));

            // Pairs whose decoded name is blank are dropped.
            if (!string.IsNullOrWhiteSpace(paramName))
                values.Add((paramName, value));
        }

        return values;
    }

    private static string StripQueryAndFragment(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        if (Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri))
        {
            var builder = new UriBuilder(absoluteUri)
            {
                Query = string.Empty,
                Fragment = string.Empty
            };
            return builder.Uri.ToString();
        }

        // A relative URL is cut at whichever of '?' or '#' comes first; "?a=1" gives an empty
        // result.
        var queryIndex = url.IndexOf('?');
        var fragmentIndex = url.IndexOf('#');
        var endIndex = url.Length;

        if (queryIndex >= 0)
            endIndex = Math.Min(endIndex, queryIndex);
        if (fragmentIndex >= 0)
            endIndex = Math.Min(endIndex, fragmentIndex);

        if (endIndex > 0)
            return url.Substring(0, endIndex);

        return string.Empty;
    }

    private static string GetRequestContentType(IReadOnlyList<(string Key, string Value)> headers)
    {
        // Takes the first Content-Type header, ignoring case; if none matches, the default tuple
        // has a null Value and the fallback is used.
        var header = headers.FirstOrDefault(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(header.Value))
            return "application/json";

        return header.Value;
    }

    private static string DecodeHarComponent(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // '+' becomes a space before unescaping, as in form encoding, so a literal plus must
        // arrive as %2B to survive.
        return Uri.UnescapeDataString(value.Replace("+", " "));
    }

    /// <summary>
    /// Any option not listed is written as HTTP/1.1.
    /// </summary>
    private static string ToHarRequestHttpVersion(HttpVersionOption option) =>
        option switch
        {
            HttpVersionOption.Http11 => "HTTP/1.1",
            HttpVersionOption.Http20 => "HTTP/2",
            HttpVersionOption.Http30 => "HTTP/3",
            _ => "HTTP/1.1"
        };
}

/// <summary>
/// Url carries no query or fragment; the query lives in QueryParams, whose rows all have Status
/// true.
/// </summary>
public sealed record HarImportResult(
    string Url,
    HttpAction Action,
    string Body,
    IReadOnlyList<(string Key, string Value)> Headers,
    IReadOnlyList<(bool Status, string Name, string Value)> QueryParams,
    HarImportedResponse Response);

/// <summary>
/// ResponseTimeMs is the entry time, or the wait timing when the entry time is not positive.
/// </summary>
public sealed record HarImportedResponse(
    int StatusCode,
    string ContentType,
    string Body,
    long ResponseTimeMs);
