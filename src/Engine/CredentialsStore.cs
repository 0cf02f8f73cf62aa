using System.Text.Json;

namespace Engine;

/// <summary>
/// Holds the values of one credentials file. Values read from the file stay JsonElements until
/// GetValue converts them; SetValue with null removes the key, and Save writes the file back.
/// </summary>
public sealed class CredentialsStore : ICredentialsStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly Func<string> _path;
    private readonly Dictionary<string, object> _values;
    private readonly ICredentialsValidator _validator = new CredentialsValidator();

    public CredentialsStore(string path, IReadOnlyDictionary<string, object> data)
        : this(() => path, data)
    {
        ArgumentNullException.ThrowIfNull(path);
    }

    /// <summary>
    /// The path is asked for on every Save, so the store can follow a folder that changes.
    /// </summary>
    public CredentialsStore(Func<string> path, IReadOnlyDictionary<string, object> data)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _values = data is null ? new() : new Dictionary<string, object>(data);
        IsLoaded = data is not null;
    }

    public bool IsLoaded { get; }

    public IReadOnlyDictionary<string, object> Raw => _values;

    public T? GetValue<T>(string key)
    {
        if (!_values.TryGetValue(key, out var value) || value is null)
            return default;
        if (value is T typed)
            return typed;

        try
        {
            return value is JsonElement element
                ? element.Deserialize<T>()
                : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return default;
        }
    }

    public CredentialsValidationResult Validate() => _validator.Validate(_values);

    public void SetValue(string key, object? value)
    {
        if (value is null)
            _values.Remove(key);
        else
            _values[key] = value;
    }

    public void Save()
    {
        var path = _path();
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        File.WriteAllText(path, JsonSerializer.Serialize(_values, WriteOptions));
    }
}
