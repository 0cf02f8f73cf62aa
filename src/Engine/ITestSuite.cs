/*
 * Contract for a suite that holds test items and the request they share: URL, body, action,
 * headers, query parameters, HTTP version and optional OAuth config. Tests are added and removed
 * one at a time, the suite can be saved to and loaded from a path, and RunAllAsync runs every
 * test. IsDirty and the last-run values expose state between these calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Engine
{
    public interface ITestSuite
    {
        bool IsDataDrivenTestsEnabled { get; set; }
        string DataDrivenSelectedFile { get; set; }
        IReadOnlyList<TestItem> Tests { get; }
        string RequestUrl { get; }
        string RequestBody { get; }
        HttpAction SelectedAction { get; }
        TestContext? LastTestContext { get; }
        IReadOnlyList<(string Name, string Value)> Headers { get; }
        void SetHeaders(IEnumerable<(string Name, string Value)> headers);
        void ClearHeaders();
        HttpVersionOption HttpVersion { get; }
        bool IsDirty { get; }
        void Add(TestItem test);
        void Remove(TestItem test);
        void AddTestContext(TestContext context);
        Task SaveAsync(string path);
        Task LoadAsync(string path);
        Task RunAllAsync();
        /// <summary>
        /// Sets the shared request in one call, with a log to use; HTTP version defaults to Auto
        /// when omitted.
        /// </summary>
        void Settings(string url, string content, HttpAction action, log4net.ILog log, HttpVersionOption httpVersion = HttpVersionOption.Auto);
        IReadOnlyList<(bool Enabled, string Key, string Value)> QueryParams { get; }
        OAuth.OAuthConfig? OAuthConfig { get; set; }
        string? LastBodyHash { get; set; }
        string? LastIdempotencyKey { get; set; }
    }
}
