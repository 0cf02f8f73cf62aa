using System.Text.Json;
using System.Text.RegularExpressions;

namespace Engine;

/// <summary>
/// Resolves "{{$env.NAME}}" from the process environment.
/// </summary>
public sealed class EnvironmentPlaceholderResolver : IPlaceholderResolver
{
    public string Name => "$env";

    public bool TryResolve(string key, out string? value)
    {
        value = Environment.GetEnvironmentVariable(key[(Name.Length + 1)..]);
        return value != null;
    }
}

/// <summary>
/// Resolves "{{$credentials.key}}" from a top-level key of the loaded credentials file.
/// </summary>
public sealed class CredentialsPlaceholderResolver : IPlaceholderResolver
{
    private readonly ICredentialsStore _credentialsStore;

    public CredentialsPlaceholderResolver(ICredentialsStore credentialsStore)
    {
        _credentialsStore = credentialsStore ?? throw new ArgumentNullException(nameof(credentialsStore));
    }

    public string Name => "$credentials";

    public bool TryResolve(string key, out string? value)
    {
        value = null;
        if (!_credentialsStore.Raw.TryGetValue(key[(Name.Length + 1)..], out var raw) || raw is null)
            return false;

        // JSON strings lose their quotes; numbers, objects and arrays keep their JSON text.
        value = raw is JsonElement element
            ? element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText()
            : raw.ToString();
        return value != null;
    }
}

/// <summary>
/// Shared placeholder handling for the REST client and the variable store.
/// </summary>
public static class PlaceholderResolvers
{
    /// <summary>
    /// "{{ name }}": two braces, optional spaces, a name without braces or whitespace.
    /// </summary>
    private static readonly Regex PlaceholderPattern = new(@"\{\{\s*([^{}\s]+)\s*\}\}", RegexOptions.Compiled);

    /// <summary>
    /// The environment resolver always applies; the credentials one only with a store.
    /// </summary>
    public static IReadOnlyList<IPlaceholderResolver> Create(ICredentialsStore? credentialsStore)
    {
        var resolvers = new List<IPlaceholderResolver> { new EnvironmentPlaceholderResolver() };
        if (credentialsStore != null)
            resolvers.Add(new CredentialsPlaceholderResolver(credentialsStore));
        return resolvers;
    }

    /// <summary>
    /// Picks the resolver whose prefix the key carries, e.g. "$env" for "$env.HOME".
    /// </summary>
    public static string? Resolve(IEnumerable<IPlaceholderResolver> resolvers, string key)
    {
        foreach (var resolver in resolvers)
        {
            if (key.StartsWith(resolver.Name + ".", StringComparison.OrdinalIgnoreCase)
                && resolver.TryResolve(key, out var value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Replaces every placeholder in the text; "$" keys go to the resolvers, other names to the
    /// variable store. A placeholder that resolves to nothing stays as written.
    /// </summary>
    public static string ResolveText(string text, IEnumerable<IPlaceholderResolver> resolvers, IVariableStore? variables)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return PlaceholderPattern.Replace(text, match =>
        {
            var key = match.Groups[1].Value;
            string? value = null;
            if (key.StartsWith('$'))
                value = Resolve(resolvers, key);
            else
                variables?.TryResolve(key, out value);
            return value ?? match.Value;
        });
    }
}
