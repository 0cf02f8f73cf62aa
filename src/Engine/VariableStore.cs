namespace Engine;

using System.Collections.Concurrent;
using System.Globalization;

/// <summary>
/// Provides thread-safe storage for runtime and persistent collection variables used during API request execution.
/// </summary>
/// <remarks>VariableStore maintains two independent sets of variables: runtime variables, which are intended for
/// values generated or modified during a single session, and collection variables, which represent persistent values
/// associated with a collection. All operations are thread-safe, allowing concurrent access and modification from
/// multiple threads. Variable names are case-sensitive. This class is suitable for scenarios where variables need to be
/// shared across multiple requests or sessions within an application.</remarks>
public class VariableStore : IVariableStore
{
    /// <summary>
    /// Shared process-wide instance; everything that resolves variables through it sees the same
    /// two dictionaries.
    /// </summary>
    public static IVariableStore Current { get; } = new VariableStore();

    private readonly ConcurrentDictionary<string, string> _runtime = [];
    private readonly ConcurrentDictionary<string, string> _collection = [];

    /// <summary>
    /// Resolves "$env.NAME" and "$credentials.key" names; empty for the parameterless store.
    /// </summary>
    private readonly IReadOnlyList<IPlaceholderResolver> _resolvers = [];

    public VariableStore()
    {
    }

    public VariableStore(ICredentialsStore credentialsStore)
    {
        _resolvers = PlaceholderResolvers.Create(credentialsStore);
    }

    /// <summary>
    /// Gets or sets the value of a runtime variable or collection variable by name.
    /// </summary>
    /// <remarks>The indexer first attempts to retrieve the value from the runtime variables. If not found,
    /// it checks the collection variables. When setting a value, the variable is stored in the runtime
    /// variables  only; collection variables cannot be set using this accessor. Variable names are
    /// case-sensitive.</remarks>
    /// <param name="name">The name of the variable to get or set. Cannot be null.</param>
    /// <returns>The value of the variable associated with the specified name, or <see langword="null"/>  if no variable with
    /// that name exists in either store. Getting a value returns <see langword="null"/> if the variable is not
    /// found.</returns>
    public string? this[string name]
    {
        get
        {
            // Lower-casing applies only to the dynamic names below, so "DATE" and "date" both
            // work; the dictionary lookup further down still uses the original, case-sensitive
            // name.
            string lowerName = name.ToLower();

            #region Dynamic Variables
            // Dynamic names are checked first, so a stored variable named "date" or "timestamp"
            // can never be read back through this indexer.
            switch (lowerName)
            {
                case "date":
                    return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case "date_iso8601":
                    return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", CultureInfo.InvariantCulture);
                case "date_rfc1123":
                    // The literal GMT suffix is only correct because UtcNow is used; switching to
                    // local time would mislabel the zone. English names, whatever the culture.
                    return DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss \\G\\M\\T", CultureInfo.InvariantCulture);
                // Epoch date times
                case "timestamp":
                    // The cast keeps the local offset, so this is still true Unix milliseconds,
                    // e.g. 1700000000000.
                    return ((DateTimeOffset)DateTime.Now).ToUnixTimeMilliseconds().ToString();
                case "timestamp_seconds":
                    return DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            }

            // "date:" followed by a .NET format string formats the current local time, e.g.
            // "date:HH:mm" gives "14:05"; an invalid format throws FormatException from this
            // getter.
            if (lowerName.StartsWith("date:"))
            {
                // The first colon separates prefix from format, so colons inside the format
                // survive.
                int index = name.IndexOf(":");
                return DateTime.Now.ToString(name[(index + 1)..]);
            }
            #endregion
            // Runtime wins over collection when both hold the same name; the collection lookup is
            // evaluated eagerly either way.
            return _runtime.GetValueOrDefault(name, _collection.GetValueOrDefault(name));
        }
        set
        {
            // Writes always go to runtime, shadowing any collection variable of the same name
            // without changing it.
            _runtime[name] = value;
        }
    }

    /// <summary>
    /// Gets a snapshot of all runtime variables.
    /// </summary>
    public IReadOnlyDictionary<string, string> RuntimeVariables => new Dictionary<string, string>(_runtime);

    /// <summary>
    /// Gets a snapshot of all collection variables.
    /// </summary>
    public IReadOnlyDictionary<string, string> CollectionVariables => new Dictionary<string, string>(_collection);

    /// <summary>
    /// Sets or updates the value of a runtime variable.
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="value">The variable value.</param>
    public void SetRuntime(string name, string value) => _runtime[name] = value;

    /// <summary>
    /// Sets or updates the value of a collection variable.
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="value">The variable value.</param>
    public void SetCollection(string name, string value) => _collection[name] = value;

    /// <summary>
    /// Removes a runtime variable by name.
    /// </summary>
    /// <param name="name">The variable name to remove.</param>
    public void RemoveRuntime(string name) => _runtime.TryRemove(name, out _);

    /// <summary>
    /// Removes a collection variable by name.
    /// </summary>
    /// <param name="name">The variable name to remove.</param>
    public void RemoveCollection(string name) => _collection.TryRemove(name, out _);

    /// <summary>
    /// "$"-prefixed names go to the placeholder resolvers; any other name is read through the
    /// indexer, so dynamic names come first, then runtime, then collection variables.
    /// </summary>
    public bool TryResolve(string name, out string? value)
    {
        value = name.StartsWith('$') ? PlaceholderResolvers.Resolve(_resolvers, name) : this[name];
        return value != null;
    }

    /// <summary>
    /// Drops every runtime variable; collection variables stay.
    /// </summary>
    public void ClearRuntime() => _runtime.Clear();
}
