/*
 * Walks every key of the credentials data, collecting messages, and marks the result valid only
 * when no error was found, so warnings alone never make it fail; null data yields one error.
 */
namespace Engine;

/// <summary>
/// A blank key is an error; a key without a value is only a warning.
/// </summary>
public sealed class CredentialsValidator : ICredentialsValidator
{
    public CredentialsValidationResult Validate(IReadOnlyDictionary<string, object> data)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        if (data is null)
        {
            errors.Add("No credentials data.");
        }
        else
        {
            foreach (var (key, value) in data)
            {
                // A whitespace-only key counts as blank, and its value is then not checked; any
                // value whose text form is empty draws the warning.
                if (string.IsNullOrWhiteSpace(key))
                    errors.Add("A credentials key is blank.");
                else if (value is null || value.ToString() == string.Empty)
                    warnings.Add($"Credentials key '{key}' has no value.");
            }
        }

        return new CredentialsValidationResult { IsValid = errors.Count == 0, Errors = errors, Warnings = warnings };
    }
}
