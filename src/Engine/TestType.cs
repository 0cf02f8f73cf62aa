/*
 * Kinds of check a test can make: status, timing, content type, schema, JSON path, variable and
 * extraction.
 */
namespace Engine
{
    public enum TestType
    {
        StatusCode,
        ResponseTime,
        ContentType,
        JsonSchema,
        JsonPath,
        Variable,
        Extract
    }
}
