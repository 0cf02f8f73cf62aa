/*
 * Runs the console runner's Main through reflection on folders of .api files served by a
 * LoopbackServer, and checks its exit codes and printed totals. RunMain loads the Inspector
 * assembly, invokes the non-public static Main with the arguments and blocks on the returned
 * Task<int>. NewFolder gives each run its own temp folder. Console output is redirected to a
 * StringWriter around each run and restored in finally, even if the run throws.
 */
using System.Reflection;
using Engine;

namespace Tests;

public class RunnerTests
{
    private static int RunMain(params string[] args)
    {
        var main = Assembly.Load("Inspector").GetType("Inspector.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // GetAwaiter().GetResult() rethrows a failed task's exception as it is rather than wrapped
        // in AggregateException.
        return ((Task<int>)main.Invoke(null, new object[] { args })!).GetAwaiter().GetResult();
    }

    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "runner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void Main_RunsEveryApiFileInTheFolderTree_AndReportsTotals()
    {
        // The server echoes the X-Key request header into the body, so the $.key test passes only
        // if {{$credentials.apiKey}} was resolved from the credentials.json in the scanned folder.
        using var server = new LoopbackServer(r => (200, "application/json",
            $"{{\"key\":\"{r.Headers["X-Key"]}\",\"items\":[{{\"v\":5}}]}}"));
        var folder = NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "credentials.json"), "{\"apiKey\":\"secret-1\"}");
        File.WriteAllText(Path.Combine(folder, "pass.api"), $$$"""
            { "RequestUrl": "{{{server.Url}}}/users", "SelectedAction": "GET",
              "Headers": [ { "Name": "X-Key", "Value": "{{$credentials.apiKey}}" } ],
              "Tests": [ { "Type": "StatusCode", "Operator": "Equals", "Value": "200" },
                         { "Type": "JsonPath", "Option": "$.key", "Operator": "Equals", "Value": "secret-1" },
                         { "Type": "JsonPath", "Option": "$.items[0].v", "Operator": "GreaterThan", "Value": "4" } ] }
            """);
        // Placed in sub, this file shows that subfolders are scanned; its expected 201 fails
        // against the server's 200, giving 4 tests, 3 passed, 1 failed and 3/4 = 75.00%.
        File.WriteAllText(Path.Combine(folder, "sub", "fail.api"), $$"""
            { "RequestUrl": "{{server.Url}}/orders", "SelectedAction": "POST", "RequestBody": "{}",
              "Tests": [ { "Type": "StatusCode", "Operator": "Equals", "Value": "201" } ] }
            """);

        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        int exitCode;
        try { exitCode = RunMain(folder); } finally { Console.SetOut(console); }

        // Any failed test makes Main return 125, while a fully passing folder and a folder with no
        // .api files return 0 and a folder that does not exist returns 1.
        Assert.Equal(125, exitCode);
        var text = output.ToString();
        Assert.Contains("Total Tests: 4", text);
        Assert.Contains("Passed: 3", text);
        Assert.Contains("Failed: 1", text);
        Assert.Contains("Success Rate: 75.00%", text);
        // The log file is expected in the current working directory, not in the scanned folder.
        Assert.True(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "api_inspector.log")));
        Assert.Contains(server.Requests, r => r.Method == "POST" && r.PathAndQuery == "/orders");

        File.Delete(Path.Combine(folder, "sub", "fail.api"));
        Assert.Equal(0, RunMain(folder));
        Assert.Equal(0, RunMain(NewFolder()));
        Assert.Equal(1, RunMain(Path.Combine(folder, "missing")));
    }

    [Fact]
    public void Main_CountsEveryTestFailed_WhenTheCallItselfFails()
    {
        // The URL points at a closed local port, so no response arrives; both tests, the Exists
        // check included, must count as failed rather than be skipped.
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "down.api"), """
            { "RequestUrl": "http://127.0.0.1:1/none",
              "Tests": [ { "Type": "StatusCode", "Operator": "Equals", "Value": "200" },
                         { "Type": "StatusCode", "Operator": "Exists" } ] }
            """);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(125, RunMain(folder)); } finally { Console.SetOut(console); }
        Assert.Contains("Total Tests: 2", output.ToString());
        Assert.Contains("Failed: 2", output.ToString());
    }
}
