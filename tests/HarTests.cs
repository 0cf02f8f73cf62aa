/*
 * Checks the HAR conversion in both directions. A request sent through RestApiClient to a
 * LoopbackServer is exported with its suite and response, imported back and compared field by
 * field. A hand-written browser HAR covers lowercase methods, encoded query strings, form params
 * and fractional timings. Malformed or unsupported inputs must fail with
 * InvalidOperationException.
 */
using System.Text;
using Engine;

namespace Tests;

public class HarTests
{
    [Fact]
    public async Task ExportThenImport_GivesTheRequestAndResponseBack()
    {
        using var server = new LoopbackServer(_ => (201, "application/json", "{\"id\":3}"));
        var suite = new TestSuite(new TestRunner(), new FileTestRepository());
        suite.Settings(server.Url + "/orders", "{\"n\":1}", HttpAction.POST, log4net.LogManager.GetLogger("har"));
        suite.SetHeaders(new[] { ("Content-Type", "application/json"), ("X-Trace", "t1") });
        // The second value holds +, a space and %, characters that must survive URL encoding in
        // both directions.
        suite.SetQueryParams(new[] { (true, "page", "2"), (true, "q", "a+b 50%") });
        var client = new RestApiClient();
        client.SetHeaders(suite.Headers);
        // The call only supplies a response to export: the imported query rows match the suite's,
        // including q, which this URL lacks.
        suite.AddTestContext(await client.CallApiForTestAsync(server.Url + "/orders?page=2",
            new StringContent(suite.RequestBody, Encoding.UTF8, "application/json"), HttpAction.POST));

        // The export reads the static RestApiClient.response, so it must run before any other call
        // replaces it.
        var json = new HarService().ExportToHarJson(suite, suite.LastTestContext!, RestApiClient.response!);
        Assert.Contains("\"entries\"", json);
        Assert.Contains("\"startedDateTime\"", json);
        var imported = new HarService().ImportFromHar(json);

        Assert.Equal(HttpAction.POST, imported.Action);
        // The imported URL has no query string, because its pairs come back separately as enabled
        // rows.
        Assert.Equal(server.Url + "/orders", imported.Url);
        Assert.Contains(("X-Trace", "t1"), imported.Headers);
        Assert.Equal(suite.QueryParams, imported.QueryParams);
        Assert.Equal("{\"n\":1}", imported.Body);
        Assert.Equal(201, imported.Response.StatusCode);
        Assert.Equal("{\"id\":3}", imported.Response.Body);
        Assert.Equal("application/json", imported.Response.ContentType);
        // The response time recorded in the context survives the round trip unchanged.
        Assert.Equal(suite.LastTestContext!.ResponseTimeMs, imported.Response.ResponseTimeMs);
    }

    [Fact]
    public void Import_ReadsABrowserHar_WithFractionalTimesAndFormParams()
    {
        const string har = """
            {"log":{"version":"1.2","creator":{"name":"Browser","version":"1"},
             "pages":[{"startedDateTime":"2026-01-02T03:04:05.678Z","id":"p","title":"t","pageTimings":{"onContentLoad":12.5,"onLoad":80.25}}],
             "entries":[{"pageref":"p","startedDateTime":"2026-01-02T03:04:05.678+01:00","time":0,
               "request":{"method":"post","url":"http://127.0.0.1:9/login?next=%2Fhome","httpVersion":"HTTP/2","cookies":[],
                 "headers":[{"name":"Accept","value":"*/*"}],"queryString":[],
                 "postData":{"mimeType":"application/x-www-form-urlencoded","params":[{"name":"user","value":"a b"},{"name":"x","value":"1"}]},
                 "headersSize":-1,"bodySize":14},
               "response":{"status":302,"statusText":"Found","httpVersion":"HTTP/2","cookies":[],"headers":[],
                 "content":{"size":0,"mimeType":"text/html"},"redirectURL":"/home","headersSize":-1,"bodySize":0},
               "cache":{},"timings":{"blocked":0.3,"send":0.12,"wait":41.6,"receive":0.9}}]}}
            """;

        var imported = new HarService().ImportFromHar(har);

        Assert.Equal(HttpAction.POST, imported.Action);
        // The query string is split off the URL and decoded, so %2F becomes a slash.
        Assert.Equal("http://127.0.0.1:9/login", imported.Url);
        Assert.Equal((true, "next", "/home"), imported.QueryParams.Single());
        // With no postData text, the form params are rebuilt as a urlencoded body that writes the
        // space as %20.
        Assert.Equal("user=a%20b&x=1", imported.Body);
        Assert.Equal(("Accept", "*/*"), imported.Headers.Single());
        Assert.Equal(302, imported.Response.StatusCode);
        // The entry's time is 0, so the expected 42 ms must come from the fractional timings.
        Assert.Equal(42, imported.Response.ResponseTimeMs);
    }

    [Fact]
    public void Import_RejectsEmptyTextMissingLogOrEntriesAndUnknownMethods()
    {
        var service = new HarService();
        // Empty text, malformed JSON, a missing log, an empty entries list and an unknown method
        // such as CONNECT all raise the same exception type.
        Assert.Throws<InvalidOperationException>(() => service.ImportFromHar(" "));
        Assert.Throws<InvalidOperationException>(() => service.ImportFromHar("{ not json"));
        Assert.Throws<InvalidOperationException>(() => service.ImportFromHar("{}"));
        Assert.Throws<InvalidOperationException>(() => service.ImportFromHar("{\"log\":{\"version\":\"1.2\",\"entries\":[]}}"));
        Assert.Throws<InvalidOperationException>(() => service.ImportFromHar(
            "{\"log\":{\"version\":\"1.2\",\"entries\":[{\"request\":{\"method\":\"CONNECT\",\"url\":\"http://127.0.0.1/\"}}]}}"));
    }
}
