/*
 * Checks and parses the JSON, builds class and enum models from the root element, then writes them
 * as C# source, with one options object shared by every step.
 */
using System.Text.Json;

namespace PocoGeneration;

public class PocoGeneratorService : IPocoGeneratorService
{
    public string GeneratePoco(
        string json,
        PocoGenerationOptions options)
    {
        // Empty input fails with ArgumentException before parsing; a parse failure is rethrown as
        // InvalidOperationException with the parser's exception as its inner exception.
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException(
                "JSON input cannot be empty.",
                nameof(json));

        JsonDocument document;

        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Invalid JSON input.",
                ex);
        }

        var builder = new PocoModelBuilder(options);

        var (classes, enums) =
            builder.Build(document.RootElement, options.RootClassName);
        // The models hold only strings, so the document can go before the source is written.
        document.Dispose();

        var writer = new CodeWriter(options);

        return writer.Write(classes, enums);
    }
}
