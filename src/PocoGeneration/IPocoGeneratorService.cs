/*
 * Turns a JSON string into generated POCO text according to the given options.
 */
namespace PocoGeneration;

public interface IPocoGeneratorService
{
    string GeneratePoco(string json, PocoGenerationOptions options);
}
