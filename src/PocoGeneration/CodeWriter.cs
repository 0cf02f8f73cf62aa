/*
 * Renders the class and enum models as one C# source string. Write emits the optional namespace
 * and nullable directive, then each enum and each class sorted by name. The options choose record
 * or class, whether a constructor is written, which JSON attribute is used and where a '?' suffix
 * goes.
 */
using System.Text;

namespace PocoGeneration;

internal class CodeWriter
{
    private readonly PocoGenerationOptions _options;

    public CodeWriter(PocoGenerationOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Both collections are sorted by model name, so the output text does not depend on dictionary
    /// insertion order.
    /// </summary>
    public string Write(
        Dictionary<string, PocoClassModel> classes,
        Dictionary<string, PocoEnumModel> enums)
    {
        var sb = new StringBuilder();

        // An empty or whitespace namespace writes no declaration, which leaves the types in the
        // global namespace.
        if (!string.IsNullOrWhiteSpace(this._options.PocoNamespace))
        {
            sb.AppendLine($"namespace {this._options.PocoNamespace};");
            sb.AppendLine();
        }

        if (this._options.UseNullableReferenceTypes)
        {
            sb.AppendLine("#nullable enable");
            sb.AppendLine();
        }

        // enums
        foreach (var enm in enums.Values.OrderBy(e => e.Name))
        {
            this.WriteEnum(sb, enm);
            sb.AppendLine();
        }

        // classes
        foreach (var cls in classes.Values.OrderBy(c => c.Name))
        {
            this.WriteClass(sb, cls);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private void WriteEnum(StringBuilder sb, PocoEnumModel enm)
    {
        sb.AppendLine($"public enum {enm.Name}");
        sb.AppendLine("{");

        foreach (var value in enm.Values)
        {
            // Member order follows the HashSet's enumeration rather than a sort; the trailing
            // comma after the last member is valid C#.
            sb.AppendLine($"    {value},");
        }

        sb.AppendLine("}");
    }

    private void WriteClass(StringBuilder sb, PocoClassModel cls)
    {
        // Only the keyword differs; records get the same body with get/set properties.
        var classType = this._options.UseRecords ? "record" : "class";

        sb.AppendLine($"public {classType} {cls.Name}");
        sb.AppendLine("{");

        if (this._options.GenerateConstructor)
        {
            this.WriteConstructor(sb, cls);
            sb.AppendLine();
        }

        foreach (var prop in cls.Properties)
        {
            this.WriteProperty(sb, prop);
            sb.AppendLine();
        }

        sb.AppendLine("}");
    }

    private void WriteProperty(StringBuilder sb, PocoPropertyModel prop)
    {
        // System.Text.Json takes precedence when both flags are set; with neither flag set, no
        // attribute line is written.
        if (this._options.UseSystemTextJsonAttributes)
        {
            sb.AppendLine($"    [System.Text.Json.Serialization.JsonPropertyName(\"{prop.JsonName}\")]");
        }
        else if (this._options.UseNewtonsoftAttributes)
        {
            sb.AppendLine($"    [Newtonsoft.Json.JsonProperty(\"{prop.JsonName}\")]");
        }

        var typeName = prop.TypeName;

        // records look cleaner without nullable suffix
        if (prop.IsNullable && !this._options.UseRecords)
        {
            typeName += "?";
        }

        sb.AppendLine(
            $"    public {typeName} {prop.PropertyName} {{ get; set; }}");
    }

    private void WriteConstructor(
        StringBuilder sb,
        PocoClassModel cls)
    {
        sb.AppendLine($"    public {cls.Name}(");

        var props = cls.Properties;

        // The comma check leaves the last parameter bare, e.g. properties Id and Name give "int
        // id," then "string name"; a class with no properties gets an empty parameter list.
        for (int i = 0; i < props.Count; i++)
        {
            var prop = props[i];

            // Matches WriteProperty, which leaves the suffix off in records.
            var nullable = prop.IsNullable && !this._options.UseRecords
                ? "?"
                : "";

            // constructor params
            var typeName =
                prop.TypeName + nullable;

            var comma =
                i < props.Count - 1
                    ? ","
                    : "";

            sb.AppendLine(
                $"        {typeName} {Camel(prop.PropertyName)}{comma}");
        }

        sb.AppendLine("    )");
        sb.AppendLine("    {");

        foreach (var prop in props)
        {
            // Each line assigns a parameter to its property, e.g. "Name = name;".
            sb.AppendLine(
                $"        {prop.PropertyName} = {Camel(prop.PropertyName)};");
        }

        sb.AppendLine("    }");
    }

    /// <summary>
    /// Lowers only the first character, so "UserId" becomes "userId"; null or empty input comes
    /// back unchanged.
    /// </summary>
    private static string Camel(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        return char.ToLowerInvariant(name[0]) +
               name.Substring(1);
    }
}
