using System.Collections.Generic;

namespace Engine;

/// <summary>
/// Result of validating a credentials file.
/// </summary>
public sealed class CredentialsValidationResult
{
    /// <summary>
    /// Errors and Warnings default to empty lists, never null.
    /// </summary>
    public bool IsValid { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = System.Array.Empty<string>();
}
