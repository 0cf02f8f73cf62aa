/*
 * Tests individual view models of the app, each built directly on a TestSuite, RestApiClient or
 * VariableStore. RecordingRegionManager records navigation requests and reports no regions, so
 * view models that navigate can be checked without a shell. The tests cover cURL import and its
 * round trip with the shell's copy-as-cURL, header rows, the HMAC calculator, authorization,
 * variables, quick assertions, and the test explorer's folder and data-driven runs, several of
 * them against a LoopbackServer. Where a view model finishes its work asynchronously, the tests
 * poll with 25 ms delays up to a bound.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Reflection;
using API_Inspector;
using API_Inspector.ViewModels;
using Engine;
using Prism.Navigation.Regions;

namespace Tests;

public class ViewModelTests
{
    /// <summary>
    /// One object serves as both manager and region collection: Regions returns itself,
    /// RequestNavigate only appends the pair, the indexer throws KeyNotFoundException for every
    /// name, and enumeration yields nothing.
    /// </summary>
    internal sealed class RecordingRegionManager : IRegionManager, IRegionCollection
    {
        public List<(string Region, string View)> Navigations { get; } = new();
        public IRegionCollection Regions => this;
        public void RequestNavigate(string regionName, string viewName) => Navigations.Add((regionName, viewName));
        public IRegion this[string regionName] => throw new KeyNotFoundException(regionName);
        public bool ContainsRegionWithName(string regionName) => false;
        /// <summary>
        /// Handlers are neither stored nor raised, since the collection never changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler? CollectionChanged { add { } remove { } }
        public IEnumerator<IRegion> GetEnumerator() => Enumerable.Empty<IRegion>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Built with the two-argument constructor, so this suite has no VariableStore.
    /// </summary>
    private static TestSuite NewSuite() => new(new TestRunner(), new FileTestRepository());

    /// <summary>
    /// The import must split the query into enabled rows with decoded values (a%20b becomes "a b")
    /// while RequestUrl keeps the encoded text. It must also read the shell-escaped quote in X-Name
    /// as one header value, clear the existing test and navigate MainRegion to Request.
    /// </summary>
    [Fact]
    public void ImportCurl_TurnsTheCommandIntoTheSuiteAndOpensTheRequestView()
    {
        var suite = NewSuite();
        suite.Add(new TestItem());
        var regions = new RecordingRegionManager();
        var viewModel = new ImportCurlViewModel(suite, regions)
        {
            CurlText = "curl -X PUT \"http://127.0.0.1:9/users/7?expand=roles&q=a%20b\" \\\n" +
                       "  -H 'Accept: application/json' --header 'X-Name: O'\\''Brien' --data '{\"name\":\"x\"}'"
        };

        viewModel.CreateTestCommand.Execute(null);

        Assert.Equal(string.Empty, viewModel.ErrorMessage);
        Assert.Equal("http://127.0.0.1:9/users/7?expand=roles&q=a%20b", suite.RequestUrl);
        Assert.Equal(HttpAction.PUT, suite.SelectedAction);
        Assert.Equal(new[] { ("Accept", "application/json"), ("X-Name", "O'Brien") }, suite.Headers);
        Assert.Equal("{\"name\":\"x\"}", suite.RequestBody);
        Assert.Equal(new[] { (true, "expand", "roles"), (true, "q", "a b") }, suite.QueryParams);
        Assert.Empty(suite.Tests);
        Assert.Equal(("MainRegion", "Request"), regions.Navigations.Single());

        // Empty text, a non-curl command, a missing URL, an unknown method and an unclosed quote
        // must each set an error, leave the suite's PUT action in place and add no navigation.
        foreach (var refused in new[] { "", "wget http://127.0.0.1/", "curl -X GET", "curl -X FETCH http://127.0.0.1/", "curl 'http://127.0.0.1/" })
        {
            viewModel.CurlText = refused;
            viewModel.CreateTestCommand.Execute(null);
            Assert.NotEqual(string.Empty, viewModel.ErrorMessage);
        }
        Assert.Equal(HttpAction.PUT, suite.SelectedAction);
        Assert.Single(regions.Navigations);
    }

    [Fact]
    public void ImportCurl_ReadsBackWhatCopyAsCurlWrites()
    {
        // BuildCurlCommand is private and static, so it is reached by reflection; the URL, a
        // header and the body contain single and double quotes, a $ and a newline to test quoting
        // in both directions.
        var build = typeof(ShellViewModel).GetMethod("BuildCurlCommand", BindingFlags.NonPublic | BindingFlags.Static)!;
        var headers = new List<(string Name, string Value)> { ("Content-Type", "text/plain"), ("X-Quote", "it's \"quoted\"") };
        var body = "line 1\nit's line 2";
        const string url = "http://127.0.0.1:9/a?x=\"1\"&sum=$total";
        var curl = (string)build.Invoke(null, new object[] { url, HttpAction.PATCH, headers, body })!;

        Assert.True(CurlCommandParser.TryParse(curl, out var request, out var error), error);

        Assert.Equal(url, request.Url);
        // Pasted into a shell, the command passes the URL on unchanged.
        var shell = Process.Start(new ProcessStartInfo("sh", new[] { "-c", "curl() { printf %s \"$3\"; }; " + curl }) { RedirectStandardOutput = true })!;
        Assert.Equal(url, shell.StandardOutput.ReadToEnd());
        Assert.Equal(HttpAction.PATCH, request.Action);
        Assert.Equal(headers, request.Headers);
        Assert.Equal(body, request.Body);
    }

    /// <summary>
    /// Header rows feed suite.Headers as they change: names are trimmed, a row with no name is left
    /// out, and removing a row removes that header. The idempotency command adds a header whose
    /// value parses as a GUID and also shows it as a row.
    /// </summary>
    [Fact]
    public void Headers_RowsBecomeTheSuiteHeaders_AndTheIdempotencyKeyIsGenerated()
    {
        var suite = NewSuite();
        suite.SetHeaders(new[] { ("Accept", "text/plain") });
        var request = new RequestViewModel(suite, new RestApiClient(), new VariableStore(), new StatusBarService()) { HttpActions = new List<string>() };
        var viewModel = new HeadersViewModel(suite, request);

        viewModel.HeaderItems.Single().Value = "application/json";
        viewModel.HeaderItems.Add(new HeadersViewModel.HeaderItem { Name = " X-Trace ", Value = "1" });
        viewModel.HeaderItems.Add(new HeadersViewModel.HeaderItem());
        Assert.Equal(new[] { ("Accept", "application/json"), ("X-Trace", "1") }, suite.Headers);

        viewModel.GenerateIdempotencyKeyCommand.Execute(null);
        var key = suite.Headers.Single(h => h.Name == "Idempotency-Key").Value;
        Assert.True(Guid.TryParse(key, out _));
        Assert.Contains(viewModel.HeaderItems, h => h.Name == "Idempotency-Key" && h.Value == key);

        viewModel.RemoveHeader(viewModel.HeaderItems.First(h => h.Name == "Accept"));
        Assert.DoesNotContain(suite.Headers, h => h.Name == "Accept");
    }

    /// <summary>
    /// The expected values are one fixed HMAC-SHA256 result, in lower-case hex and in Base64. With
    /// KeyFormat.Hex the key must be valid hex, so the text key Jefe fails with a non-empty Error.
    /// </summary>
    [Fact]
    public void Hmac_ComputesTheRfc4231VectorAndReportsABadKey()
    {
        var viewModel = new HmacViewModel();
        viewModel.State.Algorithm = HmacAlgorithm.HmacSha256;
        viewModel.State.SecretKey = "Jefe";
        viewModel.State.Message = "what do ya want for nothing?";
        viewModel.State.OutputFormat = OutputFormat.HexLower;
        Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843", viewModel.Result.Signature);

        viewModel.State.OutputFormat = OutputFormat.Base64;
        Assert.Equal("W9zBRr9gdU5qBCQmCJV1x1oAPwidJzmDnexYuWTsOEM=", viewModel.Result.Signature);

        viewModel.State.KeyFormat = KeyFormat.Hex;
        viewModel.State.SecretKey = "4a6566";
        Assert.True(viewModel.Result.Success);
        viewModel.State.SecretKey = "Jefe";
        Assert.False(viewModel.Result.Success);
        Assert.False(string.IsNullOrEmpty(viewModel.Result.Error));

        // The template is part of what is signed.
        viewModel.State.KeyFormat = KeyFormat.Text;
        // The template substitutes {message}, so the signed text equals the full original message
        // and the signature matches the Base64 value above.
        viewModel.State.Message = "nothing?";
        viewModel.State.MessageTemplate = "what do ya want for {message}";
        Assert.Equal("W9zBRr9gdU5qBCQmCJV1x1oAPwidJzmDnexYuWTsOEM=", viewModel.Result.Signature);
    }

    [Fact]
    public async Task Authorization_BasicAuthReachesTheRequest_AndNoneRemovesIt()
    {
        using var server = new LoopbackServer(_ => (200, "text/plain", "ok"));
        var client = new RestApiClient();
        var viewModel = new AuthorizationViewModel(client, NewSuite(), new RecordingRegionManager());

        // The settings apply to the client passed to the view model: the first request carries
        // Basic with the Base64 of user:password, and the second, sent after None is selected,
        // carries no Authorization header.
        viewModel.SelectedAuthenticationType = AuthenticationType.BasicAuth;
        viewModel.Username = "ada";
        viewModel.Password = "s3cret";
        await client.CallApiForTestAsync(server.Url + "/", null, HttpAction.GET);
        viewModel.SelectedAuthenticationType = AuthenticationType.None;
        await client.CallApiForTestAsync(server.Url + "/", null, HttpAction.GET);

        Assert.Equal("Basic " + Convert.ToBase64String("ada:s3cret"u8.ToArray()), server.Requests[0].Headers["Authorization"]);
        Assert.Null(server.Requests[1].Headers["Authorization"]);
    }

    [Fact]
    public async Task Variables_AnEditedVariableReachesTheRequestSent()
    {
        using var server = new LoopbackServer(_ => (200, "text/plain", "ok"));
        var app = new AppServices();
        var variables = new VariablesViewModel(app.Variables, null!);

        // The last row is filled in as a new variable; Value is set twice so the test shows that
        // the store keeps the latest value, 42, which {{userId}} in the URL resolves to.
        var row = variables.VariableItems.Last();
        row.Name = "userId";
        row.Value = "41";
        row.Value = "42";
        app.Request.RequestUrl = server.Url + "/users/{{userId}}";

        Assert.Null(await app.SendAsync());
        Assert.Equal("/users/42", server.Requests.Single().PathAndQuery);
    }

    [Fact]
    public async Task Assertions_QuickTestsFromAResponse_PassAgainstIt()
    {
        // The array's element holds a number, an array and a nested object so that quick tests
        // cover each shape; the charset suffix must be dropped from the ContentType test's value.
        using var server = new LoopbackServer(_ => (200, "application/json; charset=utf-8",
            "[{\"id\":1,\"tags\":[\"a\"],\"owner\":{\"name\":\"Ada\"}}]"));
        var app = new AppServices();
        var assertions = new AssertionsViewModel(app.Suite, null!);
        app.Request.RequestUrl = server.Url + "/items";
        Assert.Null(await app.SendAsync());

        assertions.GenerateQuickTestsCommand.Execute(null);
        await app.Suite.RunAllAsync();

        // The expected paths are the root and then each property of the first element; $[0].tags
        // appears twice, so an array property yields two tests.
        Assert.Equal(new[] { "$", "$[0].id", "$[0].tags", "$[0].tags", "$[0].owner", "$[0].owner.name" },
            app.Suite.Tests.Where(t => t.Type == Engine.TestType.JsonPath).Select(t => t.Option));
        Assert.Contains(app.Suite.Tests, t => t.Type == Engine.TestType.ContentType && t.Value == "application/json");
        Assert.All(app.Suite.Tests, t => Assert.Equal(TestItem.TestResult.Passed, t.Result));
        Assert.Equal(assertions.Tests.Count, app.Suite.Tests.Count);
    }

    /// <summary>
    /// Two files in the folder tree give three tests; the POST gets 201, so its expected 200 fails,
    /// leaving two passed and one failed.
    /// </summary>
    [Fact]
    public async Task TestExplorer_RunsTheApiFilesOfTheFolderTree()
    {
        using var server = new LoopbackServer(r => (r.Method == "POST" ? 201 : 200, "application/json", "{\"state\":\"ok\"}"));
        var folder = Path.Combine(Path.GetTempPath(), "explorer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "get.api"), $$"""
            { "RequestUrl": "{{server.Url}}/a", "Tests": [ { "Type": "StatusCode", "Operator": "Equals", "Value": "200" },
              { "Type": "JsonPath", "Option": "$.state", "Operator": "Equals", "Value": "ok" } ] }
            """);
        File.WriteAllText(Path.Combine(folder, "sub", "post.api"), $$"""
            { "RequestUrl": "{{server.Url}}/b", "SelectedAction": "POST",
              "Tests": [ { "Type": "StatusCode", "Operator": "Equals", "Value": "200" } ] }
            """);
        var app = new AppServices();
        var workingDirectory = Directory.GetCurrentDirectory();
        // The explorer is created with the current directory set to the folder, and finally
        // restores the old directory even if an assertion fails.
        Directory.SetCurrentDirectory(folder);
        try
        {
            var explorer = new TestExplorerViewModel(new TestRunner(app.Variables), new FileTestRepository(), app.Credentials,
                app.Variables, app.Suite, null!);
            // The start-up scan runs first, as in the app, where both share the UI thread.
            static IEnumerable<TestExplorerItem> Files(IEnumerable<TestExplorerItem> items) =>
                items.SelectMany(i => i.IsFolder ? Files(i.Children) : new[] { i });
            // Before running, the test waits until the start-up scan has listed both files with an
            // HTTP action, walking folders recursively through Files.
            for (var i = 0; i < 200 && Files(explorer.TestExplorer).Count(f => !string.IsNullOrEmpty(f.HttpAction)) < 2; i++)
                await Task.Delay(25);
            explorer.RunAllTestsCommand.Execute(null);
            for (var i = 0; i < 200 && explorer.TotalTests < 3; i++)
                await Task.Delay(25);

            Assert.Equal(3, explorer.TotalTests);
            Assert.Equal(2, explorer.PassedTests);
            Assert.Equal(1, explorer.FailedTests);
            Assert.Contains(server.Requests, r => r.Method == "POST" && r.PathAndQuery == "/b");
        }
        finally
        {
            Directory.SetCurrentDirectory(workingDirectory);
        }
    }

    [Fact]
    public async Task TestExplorer_DataDrivenRequestOnlyFile_CountsEachRowOnce()
    {
        using var server = new LoopbackServer(_ => (200, "text/plain", "ok"));
        var folder = Path.Combine(Path.GetTempPath(), "rows-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "rows.api");
        File.WriteAllText(file, """{ "RequestUrl": "{{base}}/item" }""");
        var data = Path.Combine(folder, "rows.json");
        File.WriteAllText(data, $$"""[ { "base": "{{server.Url}}" }, { "base": "http://127.0.0.1:1" } ]""");
        var app = new AppServices();
        await app.Suite.LoadAsync(file);
        // The app's Settings.LastFile names the open file, which is the data-driven one.
        var settings = typeof(TestExplorerViewModel).Assembly.GetType("API_Inspector.Properties.Settings")!.GetProperty("Default")!.GetValue(null)!;
        var lastFile = settings.GetType().GetProperty("LastFile")!;
        lastFile.SetValue(settings, file);
        var workingDirectory = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(folder);
        try
        {
            var explorer = new TestExplorerViewModel(new TestRunner(app.Variables), new FileTestRepository(), app.Credentials,
                app.Variables, app.Suite, null!) { IsDataDrivenTestsEnabled = true, SelectedDataFilePath = data };
            explorer.RunAllTestsCommand.Execute(null);
            // Polls until the row aimed at the closed port has been counted as failed.
            for (var i = 0; i < 200 && explorer.FailedTests == 0; i++)
                await Task.Delay(25);

            Assert.Equal(2, explorer.TotalTests);
            Assert.Equal(1, explorer.PassedTests);
            Assert.Equal(1, explorer.FailedTests);
        }
        finally
        {
            Directory.SetCurrentDirectory(workingDirectory);
            lastFile.SetValue(settings, string.Empty);
        }
    }
}
