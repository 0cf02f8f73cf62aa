/*
 * Tests that drive the request view models against a LoopbackServer, with the Engine stores,
 * client and suite wired together as the app wires them. AppServices builds one CredentialsStore,
 * VariableStore, RestApiClient and TestSuite and hands the same instances to RequestViewModel and
 * QueryParamsViewModel, so an edit in one view model reaches the suite and the client. SendAsync
 * runs the Send command under a capturing synchronization context, then polls until the suite
 * holds a new test context or a posted continuation throws. Each test then checks what the server
 * received, what the request view shows, or what the suite holds after file loads and cURL or HAR
 * imports.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using API_Inspector;
using API_Inspector.ViewModels;
using Engine;
using TestType = Engine.TestType;

namespace Tests;

/// <summary>
/// The Engine and the request view models joined as App.RegisterTypes joins them.
/// </summary>
internal sealed class AppServices
{
    /// <summary>
    /// Each instance gets its own credentials file in the temp folder, named by a fresh GUID, and
    /// starts from an empty dictionary, so no two tests share stored credentials.
    /// </summary>
    public CredentialsStore Credentials { get; } = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json"), new Dictionary<string, object>());
    public VariableStore Variables { get; }
    public RestApiClient Client { get; }
    public TestSuite Suite { get; }
    public RequestViewModel Request { get; }
    public QueryParamsViewModel QueryParams { get; }

    public AppServices()
    {
        // The order matters: the variable store is built on the credentials, and the client and
        // suite are built on that one variable store, so placeholders resolved during a send see
        // the values a test sets through Variables.
        Variables = new VariableStore(Credentials);
        Client = new RestApiClient(Credentials, Variables);
        Suite = new TestSuite(new TestRunner(Variables), new FileTestRepository(), Variables);
        Request = new RequestViewModel(Suite, Client, Variables, new StatusBarService()) { HttpActions = new List<string>() };
        // The second argument is passed as null!; the view model is tied to Request, and the load
        // test shows its built URL following the request URL.
        QueryParams = new QueryParamsViewModel(Suite, null!, Request);
    }

    /// <summary>
    /// Runs the Send command and waits for the response or for the exception that the dispatcher
    /// would get.
    /// </summary>
    public async Task<Exception?> SendAsync()
    {
        // The suite's LastTestContext before the send is kept so that the wait loop below can
        // treat a changed reference as a finished send.
        var previous = Suite.LastTestContext;
        var context = new CapturingContext();
        // Awaits inside the command capture the current context, so their continuations post to
        // CapturingContext, which records any exception instead of letting it escape; finally
        // clears the context so later code on this thread does not post to it.
        SynchronizationContext.SetSynchronizationContext(context);
        try { Request.SendCommand.Execute(null); }
        finally { SynchronizationContext.SetSynchronizationContext(null); }
        // Polls every 25 ms, at most 200 times (about five seconds), and stops early on a recorded
        // error or a new test context; a timeout also returns null, the same as a success.
        for (var i = 0; i < 200 && context.Error == null && Suite.LastTestContext == previous; i++)
            await Task.Delay(25);
        return context.Error;
    }

    private sealed class CapturingContext : SynchronizationContext
    {
        public Exception? Error { get; private set; }
        /// <summary>
        /// Runs each posted callback inline on the posting thread; an exception is stored in Error,
        /// replacing any earlier one, rather than propagated.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state)
        {
            try { callback(state); } catch (Exception ex) { Error = ex; }
        }
    }
}

public class RequestTests
{
    /// <summary>
    /// Writes the JSON to a uniquely named .api file in the temp folder and returns its path for
    /// LoadAsync.
    /// </summary>
    private static string WriteApiFile(string json)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".api");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// The suite asks for gzip, yet Result must show the JSON body re-indented with two spaces, and
    /// the JsonPath test must then pass against the stored response. A second send to a closed
    /// local port must hand back the HttpRequestException through the captured context.
    /// </summary>
    [Fact]
    public async Task Send_ShowsTheIndentedGzipBody_AndAFailedSendReachesTheDispatcher()
    {
        using var server = new LoopbackServer(_ => (200, "application/json", "{\"name\":\"Ada\"}"));
        var app = new AppServices();
        app.Suite.SetHeaders(new[] { ("Accept-Encoding", "gzip") });
        app.Suite.Add(new TestItem { Type = TestType.JsonPath, Option = "$.name", Operator = ComparisonOperator.Equals, Value = "Ada" });
        app.Request.RequestUrl = server.Url + "/user";

        Assert.Null(await app.SendAsync());
        // Carriage returns are stripped so the comparison holds whichever line ending the indenter
        // writes.
        Assert.Equal("{\n  \"name\": \"Ada\"\n}", app.Request.Result.Replace("\r", ""));
        await app.Suite.RunAllAsync();
        Assert.Equal(TestItem.TestResult.Passed, app.Suite.Tests.Single().Result);

        app.Request.RequestUrl = "http://127.0.0.1:1/closed";
        Assert.IsType<HttpRequestException>(await app.SendAsync());
    }

    /// <summary>
    /// Three files are loaded in turn while QueryParamsViewModel exists. Each load must keep the
    /// file's URL exactly as written and replace the previous file's parameter table rather than
    /// merge into it.
    /// </summary>
    [Fact]
    public async Task Load_KeepsTheFilesUrlAndTable_WhileTheQueryParamsViewIsOpen()
    {
        var app = new AppServices();
        var a = WriteApiFile("""{"RequestUrl":"http://h/a?x=1","QueryParams":[{"Enabled":true,"Key":"x","Value":"1"}]}""");
        var b = WriteApiFile("""{"RequestUrl":"http://h/b?y=2","QueryParams":[{"Enabled":true,"Key":"y","Value":"2"}]}""");
        var typed = WriteApiFile("""{"RequestUrl":"http://h/c?z=3"}""");

        await app.Suite.LoadAsync(a);
        Assert.Equal("http://h/a?x=1", app.Suite.RequestUrl);
        await app.Suite.LoadAsync(b);
        Assert.Equal("http://h/b?y=2", app.Suite.RequestUrl);
        Assert.Equal((true, "y", "2"), app.Suite.QueryParams.Single());
        Assert.Equal("http://h/b?y=2", app.Request.RequestUrl);
        Assert.Equal("http://h/b?y=2", app.QueryParams.GetBuiltUrl());
        // This file has a URL only; the table must end up empty, neither parsed from z=3 nor
        // carried over from the second file.
        await app.Suite.LoadAsync(typed);
        Assert.Equal("http://h/c?z=3", app.Suite.RequestUrl);
        Assert.Empty(app.Suite.QueryParams);
    }

    /// <summary>
    /// The cURL URL holds percent-encoded &amp;, #, + and space, which must reach the server still
    /// encoded. The import also replaces the suite, so the status-code test vanishes from both the
    /// suite and the assertions view.
    /// </summary>
    [Fact]
    public async Task CurlImport_KeepsEncodedValues_ResolvesPlaceholders_AndClearsTheAssertions()
    {
        using var server = new LoopbackServer(_ => (200, "text/plain", "ok"));
        var app = new AppServices();
        app.Variables.SetRuntime("tok", "v1");
        app.Suite.Add(new TestItem { Type = TestType.StatusCode, Operator = ComparisonOperator.Equals, Value = "200" });
        var assertions = new AssertionsViewModel(app.Suite, null!);
        Assert.Single(assertions.Tests);

        new ImportCurlViewModel(app.Suite, new ViewModelTests.RecordingRegionManager())
        {
            CurlText = $"curl '{server.Url}/s?q=a%26b&t=c%23d&session=s%2B1&sp=x%20y'"
        }.CreateTestCommand.Execute(null);
        Assert.Empty(app.Suite.Tests);
        Assert.Empty(assertions.Tests);

        // The last row of the parameters grid is filled in as a new parameter; its {{tok}} value
        // must resolve to the runtime variable v1 at send time.
        var row = app.QueryParams.ParamItems.Last();
        row.Name = "tok";
        row.Value = "{{tok}}";
        Assert.Null(await app.SendAsync());

        // Only tok=v1 is appended, and the imported pairs keep their original encoding.
        Assert.Equal("/s?q=a%26b&t=c%23d&session=s%2B1&sp=x%20y&tok=v1", server.Requests.Single().PathAndQuery);
        Assert.Empty(app.Suite.Tests);
    }

    /// <summary>
    /// A HAR request lists its query both in the URL and in queryString; the sent request and the
    /// exported HAR must each carry the two parameters once, not twice.
    /// </summary>
    [Fact]
    public async Task HarImport_SendsTheQueryOnce_AndTheExportWritesItOnce()
    {
        using var server = new LoopbackServer(_ => (200, "application/json", "{}"));
        var app = new AppServices();
        app.Suite.Add(new TestItem { Type = TestType.StatusCode, Operator = ComparisonOperator.Equals, Value = "200" });
        var assertions = new AssertionsViewModel(app.Suite, null!);
        // The shell's constructor loads WPF, so only the suite that the import writes is set.
        var shell = RuntimeHelpers.GetUninitializedObject(typeof(ShellViewModel));
        // Only _testSuite is set on the uninitialized shell, which lets ApplyHarImportToTestSuite
        // write into the test's suite.
        typeof(ShellViewModel).GetField("_testSuite", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(shell, app.Suite);
        var har = $$"""
            {"log":{"version":"1.2","entries":[{"request":{"method":"GET","url":"{{server.Url}}/items?page=2&session=s%2B1",
              "headers":[],"queryString":[{"name":"page","value":"2"},{"name":"session","value":"s%2B1"} ] },
              "response":{"status":200,"content":{"mimeType":"application/json","text":"{}" } } } ] } }
            """;

        // The private import method is invoked by reflection with the parsed HAR; the emptied
        // assertions list shows that the import replaced the suite's tests.
        typeof(ShellViewModel).GetMethod("ApplyHarImportToTestSuite", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(shell, new object[] { new HarService().ImportFromHar(har) });
        Assert.Empty(assertions.Tests);
        Assert.Null(await app.SendAsync());
        Assert.Equal("/items?page=2&session=s%2B1", server.Requests.Single().PathAndQuery);

        // The export takes the suite, its last test context and RestApiClient's static response
        // from the send above.
        var exported = JsonDocument.Parse(new HarService().ExportToHarJson(app.Suite, app.Suite.LastTestContext!, RestApiClient.response!));
        var request = exported.RootElement.GetProperty("log").GetProperty("entries")[0].GetProperty("request");
        Assert.Equal(server.Url + "/items?page=2&session=s%2B1", request.GetProperty("url").GetString());
        // Two entries, matching the two pairs in the URL, show that the export did not double the
        // query.
        Assert.Equal(2, request.GetProperty("queryString").GetArrayLength());
    }
}
