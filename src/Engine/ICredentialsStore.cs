namespace Engine;

public interface ICredentialsStore
{
    /// <summary>
    /// Raw holds the values as loaded, untyped; GetValue converts them.
    /// </summary>
    bool IsLoaded { get; }
    IReadOnlyDictionary<string, object> Raw { get; }
    /// <summary>
    /// Returns the strongly-typed value for the given key, or default if missing/unavailable.
    /// </summary>
    T? GetValue<T>(string key);
    CredentialsValidationResult Validate();
    void SetValue(string key, object? value);
    /// <summary>
    /// Persists values set through SetValue.
    /// </summary>
    void Save();
}
