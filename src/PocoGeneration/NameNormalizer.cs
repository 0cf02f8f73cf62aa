/*
 * Turns an arbitrary JSON key or value into a PascalCase C# identifier.
 */
using System.Text.RegularExpressions;

namespace PocoGeneration;

internal static class NameNormalizer
{
    private static readonly Regex InvalidChars =
        new(@"[^a-zA-Z0-9_]", RegexOptions.Compiled);

    public static string ToPascalCase(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Property";

        // Any other character becomes '_' and then acts as a word break: "2nd-item" splits into
        // "2nd" and "item", joins to "2ndItem", and gets "_" prepended.
        name = InvalidChars.Replace(name, "_");

        var result = string.Concat(
            name.Replace("-", "_")
                .Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(p =>
                    char.ToUpper(p[0]) +
                    (p.Length > 1 ? p.Substring(1) : "")));

        // This happens when the name held only separators, such as "--".
        if (result.Length == 0)
            return "Property";

        if (char.IsDigit(result[0]))
            result = "_" + result;

        return result;
    }
}
