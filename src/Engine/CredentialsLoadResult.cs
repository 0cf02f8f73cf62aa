using System.Collections.Generic;

namespace Engine;

/// <summary>
/// Result of loading a credentials file.
/// </summary>
public sealed class CredentialsLoadResult
{
    /// <summary>
    /// When false, ErrorMessage holds the reason and Data is expected to be null.
    /// </summary>
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? ErrorMessage { get; init; }
    public IReadOnlyDictionary<string, object>? Data { get; init; }
}
