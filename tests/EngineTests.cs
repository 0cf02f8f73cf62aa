/*
 * Tests the Engine library directly: JSON-to-class generation, the assertion runner with its
 * operators and variable capture, and the variable lookup order. It also covers suite persistence
 * and runs, the REST client's placeholder resolution and body handling, and credential loading and
 * saving. The Run helper builds one TestRunner per assertion against a fixed response of status
 * 200, 120 ms and a JSON content type, so each line of the operator test reads as one case. Tests
 * that need HTTP use LoopbackServer, and file tests write under the temp folder with unique names.
 */
using System.Globalization;
using System.Text;
using Engine;
using Engine.OAuth;
using PocoGeneration;

namespace Tests;

public class EngineTests
{
    /// <summary>
    /// A fresh VariableStore is used unless one is passed, so only callers that share a store see
    /// values captured by earlier runs.
    /// </summary>
    private static TestItem.TestResult Run(TestType type, string option, ComparisonOperator op, string value, string body,
        IVariableStore? store = null) =>
        new TestRunner(store ?? new VariableStore()).Run(
            new TestItem { Type = type, Option = option, Operator = op, Value = value },
            new TestContext { StatusCode = 200, ResponseTimeMs = 120, ContentType = "application/json", Body = body });

    [Fact]
    public void PocoGenerator_GeneratesClassesFromJsonSample()
    {
        // Nested objects are named after their parent class plus the property, so user becomes
        // RootUser, and an array of strings becomes List<string>.
        var code = new PocoGeneratorService().GeneratePoco("{\"id\":1,\"user\":{\"name\":\"Ada\"},\"tags\":[\"a\"]}",
            new PocoGenerationOptions { RootClassName = "Root", PocoNamespace = "Generated" });

        Assert.Contains("public int Id { get; set; }", code);
        Assert.Contains("public RootUser User { get; set; }", code);
        Assert.Contains("public List<string> Tags { get; set; }", code);
        Assert.Contains("public class RootUser", code);
        Assert.Contains("public string Name { get; set; }", code);
        // Whitespace-only JSON is rejected with ArgumentException rather than producing an empty
        // class.
        Assert.Throws<ArgumentException>(() => new PocoGeneratorService().GeneratePoco(" ", new PocoGenerationOptions()));

        code = new PocoGeneratorService().GeneratePoco(
            "{\"user\":{\"address\":{\"city\":\"x\"}},\"userAddress\":{\"zip\":\"z\"},\"owner\":{\"first_name\":\"Ada\",\"id\":7},\"note\":null,\"items\":[{\"a\":1},null]}",
            new PocoGenerationOptions { RootClassName = "Root", PocoNamespace = "Generated" });
        // user.address and the top-level userAddress would both be named RootUserAddress, so the
        // second one gets the suffix 2.
        Assert.Contains("public RootUserAddress2 UserAddress { get; set; }", code);
        Assert.Contains("public RootOwner Owner { get; set; }", code);
        // Snake-case keys become PascalCase properties, so first_name becomes FirstName.
        Assert.Contains("public string FirstName { get; set; }", code);
        // A null value gives no type to infer and becomes object?, while the array mixing an
        // object with null still yields a class with int A.
        Assert.Contains("public object? Note { get; set; }", code);
        Assert.Contains("public int A { get; set; }", code);
    }

    [Fact]
    public void TestRunner_AppliesOperatorsToStatusTimeTypeAndJsonPaths()
    {
        const string body = "{\"name\":\"Ada\",\"matrix\":[[1,2],[3,4]],\"items\":[{\"id\":7}],\"count\":3}";
        var passed = TestItem.TestResult.Passed;
        var failed = TestItem.TestResult.Failed;

        // Each line is one case against status 200 and 120 ms: 120 < 500 passes, while 120 >= 121
        // fails.
        Assert.Equal(passed, Run(TestType.StatusCode, "", ComparisonOperator.Equals, "200", body));
        Assert.Equal(failed, Run(TestType.StatusCode, "", ComparisonOperator.DoesNotEqual, "200", body));
        Assert.Equal(passed, Run(TestType.ResponseTime, "", ComparisonOperator.LessThan, "500", body));
        Assert.Equal(failed, Run(TestType.ResponseTime, "", ComparisonOperator.GreaterThanOrEqual, "121", body));
        Assert.Equal(passed, Run(TestType.ContentType, "", ComparisonOperator.Contains, "json", body));
        // Matches applies the value as a regular expression to the extracted text, and
        // LengthEquals below compares the text's length, 3 here.
        Assert.Equal(passed, Run(TestType.JsonPath, "$.name", ComparisonOperator.Matches, "^A.a$", body));
        Assert.Equal(passed, Run(TestType.JsonPath, "$.name", ComparisonOperator.LengthEquals, "3", body));
        // Nested array indexing: matrix[1] is [3,4], so [1][0] is 3.
        Assert.Equal(passed, Run(TestType.JsonPath, "$.matrix[1][0]", ComparisonOperator.Equals, "3", body));
        Assert.Equal(passed, Run(TestType.JsonPath, "$.items[0].id", ComparisonOperator.LessThanOrEqual, "7", body));
        // An index past the end of items counts as a missing path, so DoesNotExist passes instead
        // of throwing.
        Assert.Equal(passed, Run(TestType.JsonPath, "$.items[5].id", ComparisonOperator.DoesNotExist, "", body));
        Assert.Equal(failed, Run(TestType.JsonPath, "$.missing", ComparisonOperator.Exists, "", body));
        // The root may be an array, addressed with $[0].
        Assert.Equal(passed, Run(TestType.JsonPath, "$[0].id", ComparisonOperator.Equals, "9", "[{\"id\":9}]"));
        // A body that is not JSON fails the assertion rather than throwing out of Run.
        Assert.Equal(failed, Run(TestType.JsonPath, "$.name", ComparisonOperator.Equals, "Ada", "not json"));
        // A non-numeric expected length fails instead of throwing.
        Assert.Equal(failed, Run(TestType.JsonPath, "$.name", ComparisonOperator.LengthEquals, "x", body));
        // A JSON boolean compares equal to the lowercase text true.
        Assert.Equal(passed, Run(TestType.JsonPath, "$.ok", ComparisonOperator.Equals, "true", "{\"ok\":true}"));
    }

    [Fact]
    public void TestRunner_ExtractAndVariableStoreValuesInTheNamedScope()
    {
        var store = new VariableStore();
        const string body = "{\"data\":{\"token\":\"t-1\",\"id\":5}}";

        // Extract stores the value found at the path in the runtime scope, under the path's last
        // segment, token.
        Assert.Equal(TestItem.TestResult.Passed, Run(TestType.Extract, "$.data.token", ComparisonOperator.Equals, "", body, store));
        // A Variable value of the form scope:{{name}} stores the found value under name in that
        // scope, so id 5 lands in the collection variables as the text 5.
        Assert.Equal(TestItem.TestResult.Passed, Run(TestType.Variable, "$.data.id", ComparisonOperator.Equals, "collection:{{userId}}", body, store));
        // A path that resolves to nothing fails and stores nothing, which the check for key x
        // below confirms.
        Assert.Equal(TestItem.TestResult.Failed, Run(TestType.Variable, "$.data.none", ComparisonOperator.Equals, "x", body, store));
        // An empty target value fails even though the path resolves.
        Assert.Equal(TestItem.TestResult.Failed, Run(TestType.Variable, "$.data.id", ComparisonOperator.Equals, "", body, store));

        Assert.Equal("t-1", store.RuntimeVariables["token"]);
        Assert.Equal("5", store.CollectionVariables["userId"]);
        Assert.False(store.RuntimeVariables.ContainsKey("x"));
        // A runner built without a store fails an Extract even though the path resolves, unlike
        // the runs above that shared a store.
        Assert.Equal(TestItem.TestResult.Failed,
            new TestRunner().Run(new TestItem { Type = TestType.Extract, Option = "$.data.id" }, new TestContext { Body = body }));
    }

    [Fact]
    public void VariableStore_ResolvesDynamicNamesThenRuntimeThenCollection()
    {
        var store = new VariableStore();
        // Lookup order under test: a runtime value hides a collection value of the same name, and
        // clearing the runtime scope uncovers it again.
        store.SetCollection("id", "collection");
        Assert.True(store.TryResolve("id", out var value));
        Assert.Equal("collection", value);
        store.SetRuntime("id", "runtime");
        store.TryResolve("id", out value);
        Assert.Equal("runtime", value);
        // timestamp is answered without ever being set, as a whole number that parses as a long.
        Assert.True(store.TryResolve("timestamp", out value));
        Assert.True(long.Parse(value!) > 1_700_000_000_000);
        var culture = CultureInfo.CurrentCulture;
        // The culture is switched to French so any culture-sensitive formatting would show; it is
        // restored in finally because CurrentCulture is shared by later code on this thread.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try { store.TryResolve("date_rfc1123", out value); }
        finally { CultureInfo.CurrentCulture = culture; }
        // The "r" pattern with the invariant culture accepts only RFC 1123 text, so the value must
        // not depend on the current culture.
        Assert.True(DateTime.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.None, out _), value);

        store.ClearRuntime();
        store.TryResolve("id", out value);
        Assert.Equal("collection", value);
        // Names that are neither set nor dynamic are not resolved.
        Assert.False(store.TryResolve("unknown", out _));
    }

    [Fact]
    public async Task TestSuite_SaveAndLoad_RoundTripsTheWholeFile()
    {
        // A unique temp path per run keeps the saved file apart from other tests.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".api");
        var store = new VariableStore();
        // The collection variable is saved with the suite and comes back in the second store,
        // while the URL keeps its {{baseUrl}} placeholder unresolved.
        store.SetCollection("baseUrl", "http://127.0.0.1:1");
        var suite = new TestSuite(new TestRunner(), new FileTestRepository(), store);
        suite.Settings("{{baseUrl}}/a", "{\"x\":1}", HttpAction.HEAD, log4net.LogManager.GetLogger("t"), HttpVersionOption.Http20);
        suite.SetHeaders(new[] { ("Accept", "application/json") });
        suite.SetQueryParams(new[] { (true, "q", "1"), (false, "off", "2") });
        suite.Add(new TestItem { Type = TestType.JsonPath, Option = "$.x", Operator = ComparisonOperator.GreaterThan, Value = "0" });
        suite.IsDataDrivenTestsEnabled = true;
        suite.DataDrivenSelectedFile = "rows.json";
        suite.OAuthConfig = new OAuthConfig { ClientId = "c", TokenUrl = "http://127.0.0.1:1/token" };
        suite.LastIdempotencyKey = "k";
        // The changes above mark the suite dirty, and a successful save clears the flag.
        Assert.True(suite.IsDirty);
        await suite.SaveAsync(path);
        Assert.False(suite.IsDirty);

        var store2 = new VariableStore();
        // Loading into a suite with its own empty store shows that the data came from the file and
        // not from shared objects.
        var loaded = new TestSuite(new TestRunner(), new FileTestRepository(), store2);
        var changed = new List<string>();
        // Loading must announce Tests and QueryParams so that bound views refresh their lists.
        loaded.PropertyChanged += (_, e) => changed.Add(e.PropertyName!);
        await loaded.LoadAsync(path);

        Assert.Equal("{{baseUrl}}/a", loaded.RequestUrl);
        Assert.Equal("{\"x\":1}", loaded.RequestBody);
        Assert.Equal(HttpAction.HEAD, loaded.SelectedAction);
        Assert.Equal(HttpVersionOption.Http20, loaded.HttpVersion);
        Assert.Equal(("Accept", "application/json"), loaded.Headers.Single());
        Assert.Equal(new[] { (true, "q", "1"), (false, "off", "2") }, loaded.QueryParams);
        Assert.Equal(ComparisonOperator.GreaterThan, loaded.Tests.Single().Operator);
        Assert.True(loaded.IsDataDrivenTestsEnabled);
        Assert.Equal("rows.json", loaded.DataDrivenSelectedFile);
        Assert.Equal("c", loaded.OAuthConfig!.ClientId);
        Assert.Equal("k", loaded.LastIdempotencyKey);
        Assert.Equal("http://127.0.0.1:1", store2.CollectionVariables["baseUrl"]);
        // A freshly loaded suite counts as unchanged.
        Assert.False(loaded.IsDirty);
        Assert.Contains(nameof(ITestSuite.Tests), changed);
        Assert.Contains(nameof(ITestSuite.QueryParams), changed);

        // ThrowsAnyAsync also accepts subclasses, so a FileNotFoundException passes as
        // IOException; a malformed file surfaces as a JsonException rather than being swallowed.
        await Assert.ThrowsAnyAsync<IOException>(() => loaded.LoadAsync(path + ".missing"));
        File.WriteAllText(path, "{ not json");
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => loaded.LoadAsync(path));
    }

    [Fact]
    public async Task TestSuite_RunAll_SetsEachResultAgainstTheLastResponse()
    {
        // RunAllAsync evaluates each test against the last added context: with status 200 the
        // first test passes and the one expecting 404 fails.
        var suite = new TestSuite(new TestRunner(), new FileTestRepository());
        suite.Add(new TestItem { Type = TestType.StatusCode, Operator = ComparisonOperator.Equals, Value = "200" });
        suite.Add(new TestItem { Type = TestType.StatusCode, Operator = ComparisonOperator.Equals, Value = "404" });
        suite.AddTestContext(new TestContext { StatusCode = 200 });

        await suite.RunAllAsync();

        Assert.Equal(new[] { TestItem.TestResult.Passed, TestItem.TestResult.Failed }, suite.Tests.Select(t => t.Result));
        // Disabled pairs are dropped and placeholders are kept as written; an existing query
        // string is extended with & rather than replaced.
        Assert.Equal("http://h/p?a=1&c={{v}}", TestSuite.BuildUrlWithQueryParams("http://h/p", new[] { (true, "a", "1"), (false, "b", "2"), (true, "c", "{{v}}") }));
        Assert.Equal("http://h/p?x=0&a=1", TestSuite.BuildUrlWithQueryParams("http://h/p?x=0", new[] { (true, "a", "1") }));
    }

    [Fact]
    public async Task RestApiClient_ResolvesPlaceholdersInUrlBodyAndHeaders()
    {
        // Paths under /bin answer with two raw bytes, and all others answer 201 with a charset on
        // the content type.
        using var server = new LoopbackServer(r => r.PathAndQuery.StartsWith("/bin")
            ? (200, "application/octet-stream", "\u0001\u0002")
            : (201, "application/json; charset=utf-8", "{\"ok\":true}"));
        // The environment variable feeds the {{$env.…}} placeholder, while the credentials and
        // runtime variables below feed {{$credentials.token}} and {{id}}.
        Environment.SetEnvironmentVariable("INSPECTOR_TEST_TENANT", "t9");
        // Only the in-memory token is read here; the path is not written.
        var credentials = new CredentialsStore("unused.json", new Dictionary<string, object> { ["token"] = "abc" });
        var variables = new VariableStore();
        variables.SetRuntime("id", "42");
        var client = new RestApiClient(credentials, variables);
        // The Content-Type header wins over the StringContent's own media type, as the recorded
        // request shows.
        client.SetHeaders(new[] { ("X-Tenant", "{{$env.INSPECTOR_TEST_TENANT}}"), ("Content-Type", "text/plain") });

        // Spaces inside the braces are allowed, and an unknown placeholder is left in the body as
        // written.
        var context = await client.CallApiForTestAsync(server.Url + "/items/{{ id }}?t={{$credentials.token}}",
            new StringContent("id={{id}} u={{unknown}}", Encoding.UTF8, "application/json"), HttpAction.PUT);

        var request = server.Requests.Single();
        Assert.Equal("/items/42?t=abc", request.PathAndQuery);
        Assert.Equal("id=42 u={{unknown}}", request.Body);
        Assert.Equal("t9", request.Headers["X-Tenant"]);
        Assert.StartsWith("text/plain", request.Headers["Content-Type"]);
        Assert.Equal(201, context.StatusCode);
        // The context's content type drops the charset parameter.
        Assert.Equal("application/json", context.ContentType);
        // The last response is kept in a static field, so any later call replaces it.
        Assert.Equal(201, (int)RestApiClient.response!.StatusCode);

        // CallApiAsync returns JSON re-indented with two spaces; carriage returns are stripped so
        // the check works with either line ending.
        Assert.Equal("{\n  \"ok\": true\n}", (await client.CallApiAsync(server.Url + "/x", "", HttpAction.GET)).Replace("\r", ""));
        // A binary body comes back as BASE64: followed by the base64 of its bytes, here 0x01 0x02
        // giving AQI=.
        Assert.Equal("BASE64:AQI=", (await client.CallApiForTestAsync(server.Url + "/bin", null, HttpAction.GET)).Body);
        // A connection failure surfaces as HttpRequestException instead of a failed context.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.CallApiForTestAsync("http://127.0.0.1:1/", null, HttpAction.GET));
    }

    [Fact]
    public void Credentials_FailedLoadsGiveTheReason_AndTheStoreWritesBack()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // A missing file gives a failed result with a reason that mentions not found, rather than
        // an exception.
        var missing = new CredentialsLoader(folder).Load();
        Assert.False(missing.Success);
        Assert.Contains("not found", missing.ErrorMessage);

        var path = Path.Combine(folder, "credentials.json");
        // Broken JSON, a top-level array and an empty key are each refused.
        File.WriteAllText(path, "{ broken");
        Assert.False(new CredentialsLoader(folder).Load().Success);
        File.WriteAllText(path, "[1]");
        Assert.False(new CredentialsLoader(folder).Load().Success);
        File.WriteAllText(path, "{\"\":\"x\"}");
        Assert.False(new CredentialsLoader(folder).Load().Success);

        File.WriteAllText(path, "{\"apiKey\":\"k\",\"proxy\":{\"UseProxy\":true,\"ProxyUrl\":\"http://127.0.0.1:3128\"}}");
        var loaded = new CredentialsLoader(folder).Load();
        Assert.True(loaded.Success);
        // Nested objects such as proxy can be read back as typed values.
        var store = new CredentialsStore(loaded.FilePath!, loaded.Data!);
        Assert.Equal("http://127.0.0.1:3128", store.GetValue<ProxySettings>("proxy")!.ProxyUrl);
        // Setting a key to null removes it from the saved file, while new keys are added and
        // untouched keys such as proxy stay.
        store.SetValue("apiKey", null);
        store.SetValue("user", "ada");
        store.Save();

        var reloaded = new CredentialsLoader(folder).Load().Data!;
        Assert.False(reloaded.ContainsKey("apiKey"));
        Assert.Equal("ada", new CredentialsStore(path, reloaded).GetValue<string>("user"));
        Assert.True(reloaded.ContainsKey("proxy"));
    }
}
