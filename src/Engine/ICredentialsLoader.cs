namespace Engine;

/// <summary>
/// Loads credentials and reports whether they pass validation.
/// </summary>
public interface ICredentialsLoader
{
    /// <summary>
    /// Loads credentials from the source (e.g. file/env) and returns a validation result.
    /// </summary>
    CredentialsLoadResult Load();
}
