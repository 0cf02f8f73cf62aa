/*
 * Checks a raw credentials dictionary and returns a validation result.
 */
namespace Engine;

public interface ICredentialsValidator
{
    CredentialsValidationResult Validate(IReadOnlyDictionary<string, object> data);
}
