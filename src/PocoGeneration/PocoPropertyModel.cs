/*
 * One property of a generated class; TypeName stays settable because enum detection rewrites it
 * afterwards.
 */
namespace PocoGeneration;

public class PocoPropertyModel
{
    public required string JsonName { get; set; }

    public required string PropertyName { get; set; }

    public required string TypeName { get; set; }

    public bool IsNullable { get; set; }
}
