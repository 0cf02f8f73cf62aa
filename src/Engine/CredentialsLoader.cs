using System.Text.Json;
using log4net;

namespace Engine;

/// <summary>
/// Loads credentials.json from one folder. A missing file, JSON that is not an object, or data
/// that fails validation gives a failed result with the reason.
/// </summary>
public sealed class CredentialsLoader : ICredentialsLoader
{
    public const string FileName = "credentials.json";

    private static readonly ILog log = LogManager.GetLogger(typeof(CredentialsLoader));
    private readonly Func<string> _folder;
    private readonly ICredentialsValidator _validator;

    public CredentialsLoader(string folder) : this(() => folder)
    {
    }

    /// <summary>
    /// The folder is asked for on every Load, so a caller can follow a folder that changes.
    /// </summary>
    public CredentialsLoader(Func<string> folder, ICredentialsValidator? validator = null)
    {
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        _validator = validator ?? new CredentialsValidator();
    }

    public CredentialsLoadResult Load()
    {
        var path = Path.Combine(_folder() ?? string.Empty, FileName);
        if (!File.Exists(path))
            return Failed(path, $"Credentials file not found: {path}");

        Dictionary<string, object> data;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Failed(path, "Credentials file must hold a JSON object.");

            data = document.RootElement.EnumerateObject()
                .ToDictionary(p => p.Name, p => (object)p.Value.Clone());
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Failed(path, $"Credentials file could not be read: {ex.Message}");
        }

        var validation = _validator.Validate(data);
        foreach (var warning in validation.Warnings)
            log.Warn(warning);
        if (!validation.IsValid)
            return Failed(path, string.Join(" ", validation.Errors));

        return new CredentialsLoadResult { Success = true, FilePath = path, Data = data };
    }

    private static CredentialsLoadResult Failed(string path, string message)
    {
        log.Warn(message);
        return new CredentialsLoadResult { Success = false, FilePath = path, ErrorMessage = message };
    }
}
