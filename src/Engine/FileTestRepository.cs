using System.Text.Json;
using System.Text.Json.Serialization;
using Engine.OAuth;

namespace Engine
{
    /// <summary>
    /// One *.api file: the request, its tests and everything else the suite keeps with it.
    /// </summary>
    public class ApiTestFile
    {
        public string RequestUrl { get; set; } = string.Empty;
        public string RequestBody { get; set; } = string.Empty;
        public HttpAction SelectedAction { get; set; } = HttpAction.GET;
        public HttpVersionOption HttpVersion { get; set; } = HttpVersionOption.Auto;
        public List<HeaderEntry> Headers { get; set; } = new();
        public List<QueryParamEntry> QueryParams { get; set; } = new();
        public List<TestItem> Tests { get; set; } = new();
        public bool IsDataDrivenTestsEnabled { get; set; }
        public string DataDrivenSelectedFile { get; set; } = string.Empty;
        public OAuthConfig? OAuthConfig { get; set; }
        public string? LastBodyHash { get; set; }
        public string? LastIdempotencyKey { get; set; }
        public Dictionary<string, string> CollectionVariables { get; set; } = new();
    }

    public record HeaderEntry(string Name, string Value);

    public record QueryParamEntry(bool Enabled, string Key, string Value);

    /// <summary>
    /// Reads and writes *.api files as indented JSON with enums by name. A missing file, bad JSON
    /// or a document that is not an object throws.
    /// </summary>
    public class FileTestRepository : ITestRepository
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public async Task SaveFileAsync(ApiTestFile file, string path)
        {
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(file, Options));
        }

        public async Task<ApiTestFile> LoadFileAsync(string path)
        {
            var json = await File.ReadAllTextAsync(path);
            return JsonSerializer.Deserialize<ApiTestFile>(json, Options)
                ?? throw new InvalidDataException($"'{path}' does not hold a test.");
        }

        /// <summary>
        /// Replaces the tests of an existing file and keeps the rest of it.
        /// </summary>
        public async Task SaveAsync(IEnumerable<TestItem> tests, string path)
        {
            var file = File.Exists(path) ? await LoadFileAsync(path) : new ApiTestFile();
            file.Tests = tests.ToList();
            await SaveFileAsync(file, path);
        }

        public async Task<IEnumerable<TestItem>> LoadAsync(string path)
        {
            return (await LoadFileAsync(path)).Tests;
        }
    }
}
