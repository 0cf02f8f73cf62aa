namespace Engine;

/// <summary>
/// Resolves external placeholders like {{$credentials.foo}} or {{$env.NAME}}.
/// </summary>
public interface IPlaceholderResolver
{
    /// <summary>
    /// Each resolver handles its own prefix; the key includes the $ prefix, e.g. "$env.NAME".
    /// </summary>
    string Name { get; }
    /// <summary>
    /// Attempts to resolve the part between prefix and closing braces (trimmed), e.g. "$credentials.foo".
    /// Return true and set value when resolved.
    /// </summary>
    bool TryResolve(string key, out string? value);
}
