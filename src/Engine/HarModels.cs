/*
 * Models the HAR 1.2 JSON tree for reading and writing: HarFile wraps one HarLog, which holds the
 * creator, the pages and the entries, and each entry pairs a request with its response, cache and
 * timings. Every reference property is nullable, so a part missing from the input reads as null,
 * while a missing number reads as 0 and a missing date as default(DateTimeOffset). The millisecond
 * fields go through HarMillisecondsConverter, which accepts fractional input but keeps and writes
 * whole numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Engine;

// The HAR 1.2 document that HarService writes and reads. The JSON names come from the attributes,
// because the import deserializes with default options.

public sealed class HarFile
{
    /// <summary>
    /// Null when the input has no "log" member, so code that reads an imported file must check it
    /// before going further.
    /// </summary>
    [JsonPropertyName("log")] public HarLog? Log { get; set; }
}

public sealed class HarLog
{
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("creator")] public HarCreator? Creator { get; set; }
    [JsonPropertyName("pages")] public List<HarPage>? Pages { get; set; }
    [JsonPropertyName("entries")] public List<HarEntry>? Entries { get; set; }
}

public sealed class HarCreator
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
}

public sealed class HarPage
{
    /// <summary>
    /// Read and written as ISO 8601 text with its offset, through the default DateTimeOffset
    /// handling of System.Text.Json.
    /// </summary>
    [JsonPropertyName("startedDateTime")] public DateTimeOffset StartedDateTime { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("pageTimings")] public HarPageTimings? PageTimings { get; set; }
}

public sealed class HarPageTimings
{
    [JsonPropertyName("onContentLoad"), JsonConverter(typeof(HarMillisecondsConverter))]
    public long OnContentLoad { get; set; }

    [JsonPropertyName("onLoad"), JsonConverter(typeof(HarMillisecondsConverter))]
    public long OnLoad { get; set; }
}

public sealed class HarEntry
{
    /// <summary>
    /// Links the entry to the HarPage whose Id holds the same text; nothing here checks that such a
    /// page exists.
    /// </summary>
    [JsonPropertyName("pageref")] public string? PageRef { get; set; }
    [JsonPropertyName("startedDateTime")] public DateTimeOffset StartedDateTime { get; set; }

    /// <summary>
    /// Rounded on read with the default midpoint-to-even rule of Math.Round: 123.456 becomes 123,
    /// 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    [JsonPropertyName("time"), JsonConverter(typeof(HarMillisecondsConverter))]
    public long Time { get; set; }

    [JsonPropertyName("request")] public HarRequest? Request { get; set; }
    [JsonPropertyName("response")] public HarResponse? Response { get; set; }
    [JsonPropertyName("cache")] public HarCache? Cache { get; set; }
    [JsonPropertyName("timings")] public HarTimings? Timings { get; set; }
}

public sealed class HarRequest
{
    [JsonPropertyName("method")] public string? Method { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("httpVersion")] public string? HttpVersion { get; set; }
    [JsonPropertyName("headers")] public List<HarHeader>? Headers { get; set; }
    [JsonPropertyName("queryString")] public List<HarQueryParameter>? QueryString { get; set; }
    [JsonPropertyName("postData")] public HarPostData? PostData { get; set; }
    /// <summary>
    /// Unlike the timing fields, these sizes have no converter, so a fractional number here makes
    /// deserialization fail instead of being rounded.
    /// </summary>
    [JsonPropertyName("headersSize")] public long HeadersSize { get; set; }
    [JsonPropertyName("bodySize")] public long BodySize { get; set; }
}

public sealed class HarResponse
{
    /// <summary>
    /// An int, so a status such as 200 must appear as a JSON number; a quoted "200" does not read
    /// with default options.
    /// </summary>
    [JsonPropertyName("status")] public int Status { get; set; }
    [JsonPropertyName("statusText")] public string? StatusText { get; set; }
    [JsonPropertyName("httpVersion")] public string? HttpVersion { get; set; }
    [JsonPropertyName("headers")] public List<HarHeader>? Headers { get; set; }
    [JsonPropertyName("content")] public HarContent? Content { get; set; }
    [JsonPropertyName("redirectURL")] public string? RedirectUrl { get; set; }
    [JsonPropertyName("headersSize")] public long HeadersSize { get; set; }
    [JsonPropertyName("bodySize")] public long BodySize { get; set; }
}

public sealed class HarHeader
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("value")] public string? Value { get; set; }
}

public sealed class HarQueryParameter
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("value")] public string? Value { get; set; }
}

public sealed class HarPostData
{
    [JsonPropertyName("mimeType")] public string? MimeType { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("params")] public List<HarPostDataParam>? Params { get; set; }
}

public sealed class HarPostDataParam
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("value")] public string? Value { get; set; }
}

public sealed class HarContent
{
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("mimeType")] public string? MimeType { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
}

public sealed class HarTimings
{
    /// <summary>
    /// Each phase is rounded on its own, so the phases can add up to a different total than the
    /// entry's rounded Time: 0.4, 0.4 and 0.4 each become 0, while a Time of 1.2 becomes 1.
    /// </summary>
    [JsonPropertyName("send"), JsonConverter(typeof(HarMillisecondsConverter))]
    public long Send { get; set; }

    [JsonPropertyName("wait"), JsonConverter(typeof(HarMillisecondsConverter))]
    public long Wait { get; set; }

    [JsonPropertyName("receive"), JsonConverter(typeof(HarMillisecondsConverter))]
    public long Receive { get; set; }
}

/// <summary>
/// HAR 1.2 allows an empty cache object; nothing is cached here.
/// </summary>
public sealed class HarCache
{
}

/// <summary>
/// Browsers write times with fractions (e.g. 123.456); they are read rounded to whole
/// milliseconds and written as whole numbers.
/// </summary>
public sealed class HarMillisecondsConverter : JsonConverter<long>
{
    /// <summary>
    /// GetDouble only succeeds on a JSON number token, so a string or any other token in these
    /// fields makes the read fail; the double is rounded before the cast to long.
    /// </summary>
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        (long)Math.Round(reader.GetDouble());

    /// <summary>
    /// Writes the stored integer unchanged, so a value read as 123.456 is written back as 123 and
    /// the fraction is lost on a round trip.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value);
}
