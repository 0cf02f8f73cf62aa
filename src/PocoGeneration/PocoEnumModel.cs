/*
 * One generated enum; the set keeps each member name only once.
 */
namespace PocoGeneration;

public class PocoEnumModel
{
    public required string Name { get; set; }

    public HashSet<string> Values { get; set; } = [];
}
