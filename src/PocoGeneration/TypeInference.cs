/*
 * Maps a single JSON value to a primitive C# type name. Objects and arrays fall to the default
 * "string" and are handled by the model builder instead.
 */
using System.Text.Json;

namespace PocoGeneration;

internal static class TypeInference
{
    public static string InferPrimitive(
        JsonElement element,
        PocoGenerationOptions options,
        out bool nullable)
    {
        nullable = false;

        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return InferString(
                    element.GetString(),
                    options);

            case JsonValueKind.Number:
                return InferNumber(
                    element,
                    options);

            case JsonValueKind.True:
            case JsonValueKind.False:
                return "bool";

            // Null alone is typed string and flagged nullable. InferType then changes it to object.
            case JsonValueKind.Null:
                nullable = true;
                return "string";

            // Undefined, objects and arrays end here.
            default:
                return "string";
        }
    }

    private static string InferString(
        string? value,
        PocoGenerationOptions options)
    {
        // The checks run in order Guid, decimal, DateTimeOffset, DateTime, and the first match
        // wins, so a numeric text becomes decimal before the date checks see it. Without a culture
        // argument, the parses use the current culture.
        if (string.IsNullOrEmpty(value))
            return "string";

        if (options.DetectGuids &&
            Guid.TryParse(value, out _))
        {
            return "Guid";
        }

        if (options.DetectDecimals &&
            decimal.TryParse(value, out _))
        {
            return "decimal";
        }

        if (DateTimeOffset.TryParse(value, out _))
        {
            return "DateTimeOffset";
        }

        if (DateTime.TryParse(value, out _))
        {
            return "DateTime";
        }

        return "string";
    }

    private static string InferNumber(
        JsonElement element,
        PocoGenerationOptions options)
    {
        // The smallest fitting integer type wins: 5 gives int and 3000000000 gives long. A
        // fraction such as 1.5 gives decimal, or double when DetectDecimals is off.
        if (element.TryGetInt32(out _))
            return "int";

        if (element.TryGetInt64(out _))
            return "long";

        if (options.DetectDecimals &&
            element.TryGetDecimal(out _))
        {
            return "decimal";
        }

        return "double";
    }
}
