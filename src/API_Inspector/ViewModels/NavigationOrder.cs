/*
 * Defines one static array of seven view names, kept in a fixed order.
 */
namespace API_Inspector.ViewModels;

public static class NavigationOrder
{
    /// <summary>
    /// Readonly fixes the field's reference, but the array's elements stay writable.
    /// </summary>
    public static readonly string[] Views =
    [
        "Request",
        "LogView",
        "Assertions",
        "Headers",
        "QueryParams",
        "Variables",
        "TestExplorer"
    ];
}
