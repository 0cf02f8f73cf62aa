namespace Engine;

/// <summary>
/// Represents a storage abstraction for named variables, supporting both session-scoped and collection-scoped values.
/// </summary>
/// <remarks>Use this interface to manage variables that persist during a session or are organized into named
/// collections. Implementations may provide thread safety and concurrent access, depending on their internal design.
/// Variable names are typically case-sensitive, but this may vary by implementation.</remarks>
public partial interface IVariableStore
{
    /// <summary>
    /// Gets or sets the value of the variable with the specified name.
    /// </summary>
    /// <param name="name">The name of the variable to get or set. Cannot be null.</param>
    /// <returns>The value of the variable with the specified name, or null if the variable does not exist.</returns>
    string? this[string name] { get; set; }

    /// <summary>
    /// Gets a read-only dictionary containing all runtime variables.
    /// </summary>
    IReadOnlyDictionary<string, string> RuntimeVariables { get; }

    /// <summary>
    /// Gets a read-only dictionary containing all collection variables.
    /// </summary>
    IReadOnlyDictionary<string, string> CollectionVariables { get; }

    /// <summary>
    /// Sets or updates the value of a runtime variable. Runtime variables are accessible
    /// once set, even after the current execution completes.
    /// </summary>
    /// <param name="name">The name of the variable to set.</param>
    /// <param name="value">The value to assign to the variable.</param>
    void SetRuntime(string name, string value);

    /// <summary>
    /// Sets or updates the value of a collection variable. Collection variables
    /// are scoped to the collection context.
    /// </summary>
    /// <param name="name">The name of the variable to set.</param>
    /// <param name="value">The value to assign to the variable.</param>
    void SetCollection(string name, string value);

    /// <summary>
    /// Removes a runtime variable by name.
    /// </summary>
    /// <param name="name">The name of the variable to remove.</param>
    void RemoveRuntime(string name);

    /// <summary>
    /// Removes a collection variable by name.
    /// </summary>
    /// <param name="name">The name of the variable to remove.</param>
    void RemoveCollection(string name);
}
