/*
 * Settings shared by the model builder, type inference and the code writer, fixed once built
 * because they are init-only. The defaults give a "Root" class with System.Text.Json attributes,
 * nullable annotations, and enum, Guid and decimal detection.
 */
namespace PocoGeneration;

public class PocoGenerationOptions
{
    public bool UseNewtonsoftAttributes { get; init; }

    public string RootClassName { get; init; } = "Root";

    public string PocoNamespace { get; init; } = string.Empty;

    public bool UseSystemTextJsonAttributes { get; init; } = true;

    public bool UseNullableReferenceTypes { get; init; } = true;

    public bool DetectEnums { get; init; } = true;

    public bool DetectGuids { get; init; } = true;

    public bool DetectDecimals { get; init; } = true;

    public bool UseRecords { get; init; }

    public bool FlattenNestedClasses { get; init; }

    public bool GenerateConstructor { get; init; }
}
