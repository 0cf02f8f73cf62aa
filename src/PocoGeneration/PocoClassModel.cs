/*
 * One generated class: its name and its properties in JSON key order.
 */
namespace PocoGeneration;

public class PocoClassModel
{
    public required string Name { get; set; }

    public List<PocoPropertyModel> Properties { get; set; } = [];
}
