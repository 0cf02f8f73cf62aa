/*
 * Walks a parsed JSON tree and fills two name-keyed dictionaries, one of classes and one of enums.
 * ProcessObject records each property with the type from InferType and recurses into nested
 * objects and arrays. ProcessArray first merges all object items into one shape. String values are
 * gathered per JSON key during the walk, and FinalizeEnums later turns suitable sets into enums
 * and retypes the matching properties. State is never cleared, so a second Build on the same
 * instance adds to the results of the first.
 */
using System.Text.Json;

namespace PocoGeneration;

internal class PocoModelBuilder
{
    private readonly PocoGenerationOptions _options;

    /// <summary>
    /// Holds the finished classes and is also the registry that ResolveClassNameConflict checks
    /// names against.
    /// </summary>
    private readonly Dictionary<string, PocoClassModel> _classes = [];

    private readonly Dictionary<string, PocoEnumModel> _enums = [];

    /// <summary>
    /// Distinct string values seen for each JSON key across the whole tree, waiting to be judged as
    /// enums.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _enumCandidates = [];

    public PocoModelBuilder(
        PocoGenerationOptions options)
    {
        _options = options;
    }

    public (
        Dictionary<string, PocoClassModel> Classes,
        Dictionary<string, PocoEnumModel> Enums)
        Build(JsonElement root, string rootName)
    {
        // The root name is normalized like any key, so "my root" becomes "MyRoot".
        rootName = NameNormalizer.ToPascalCase(rootName);

        // A primitive root produces no class, and an array root names its item class after the
        // root itself, without the "Item" suffix.
        this.ProcessNode(root, rootName);

        if (_options.DetectEnums)
        {
            FinalizeEnums();
        }

        return (_classes, _enums);
    }

    private void ProcessNode(JsonElement element, string className)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                this.ProcessObject(element, className);
                break;

            case JsonValueKind.Array:
                this.ProcessArray(element, className);
                break;
        }
    }

    private void ProcessObject(JsonElement element, string className)
    {
        // A clash gets a numeric suffix, for example "RootItem" then "RootItem2". InferType resolved
        // the same name just before, so the parent's property type points at this class.
        className = ResolveClassNameConflict(className);

        var classModel = new PocoClassModel
        {
            Name = className
        };

        foreach (var prop in element.EnumerateObject())
        {
            var type = this.InferType(prop.Value, className, prop.Name, out var nullable);

            var propertyName = NameNormalizer.ToPascalCase(prop.Name);

            classModel.Properties.Add(new PocoPropertyModel
            {
                JsonName = prop.Name,
                PropertyName = propertyName,
                TypeName = type,
                IsNullable = nullable
            });

            // Child names are concatenated: in Root, an "address" object gives "RootAddress" and a
            // "tags" array of objects gives "RootTagsItem".
            if (prop.Value.ValueKind == JsonValueKind.Object)
            {
                string childClassName = className + propertyName;

                this.ProcessNode(prop.Value, childClassName);
            }
            else if (prop.Value.ValueKind == JsonValueKind.Array)
            {
                string childClassName = className + propertyName + "Item";

                this.ProcessArray(prop.Value, childClassName);
            }
        }

        _classes[className] = classModel;
    }

    private void ProcessArray(JsonElement array, string itemClassName)
    {
        var elements = array.EnumerateArray().ToList();

        // An empty array makes no class; InferType types it as List<object>.
        if (elements.Count == 0)
            return;

        var first = elements[0];

        // Arrays of primitives or nested arrays produce no class, and only the first element
        // decides. Non-object items after the first object are skipped by MergeArrayObjects.
        if (first.ValueKind != JsonValueKind.Object)
            return;

        var merged = MergeArrayObjects(elements);

        this.ProcessObject(merged, itemClassName);
    }

    /// <summary>
    /// Keeps the first value seen for each key, so a key missing from some items still appears, and
    /// nested objects come only from the first item that has them. If the value kinds clash, the
    /// key gets a default element, which is written as "" and so typed string. For example,
    /// [{"a":1},{"a":"x","b":true}] merges to {"a": "", "b": true}.
    /// </summary>
    private JsonElement MergeArrayObjects(
        List<JsonElement> elements)
    {
        Dictionary<string, JsonElement> merged = [];

        foreach (var el in elements)
        {
            if (el.ValueKind != JsonValueKind.Object)
                continue;

            foreach (var prop in el.EnumerateObject())
            {
                if (!merged.TryGetValue(prop.Name, out var existing))
                {
                    merged[prop.Name] = prop.Value;
                    continue;
                }

                // mixed types fallback string
                if (existing.ValueKind != prop.Value.ValueKind)
                {
                    // Once defaulted, the entry stays that way, since Undefined differs from every
                    // later kind.
                    merged[prop.Name] = default;
                }
            }
        }

        // Rebuilds JSON text to get a JsonElement back; keys are written as escaped JSON strings.
        // The document is never disposed.
        return JsonDocument.Parse(
            "{ " +
            string.Join(
                ", ",
                merged.Select(kvp =>
                    JsonSerializer.Serialize(kvp.Key) + ": " +
                    SerializeElement(kvp.Value)))
            + " }").RootElement;
    }

    private string SerializeElement(JsonElement el)
    {
        // Null stays null, the Undefined placeholder becomes an empty string literal, and anything
        // else is copied as its original JSON text.
        if (el.ValueKind == JsonValueKind.Null)
            return "null";

        if (el.ValueKind == JsonValueKind.Undefined)
            return "\"\"";

        return el.GetRawText();
    }

    /// <summary>
    /// Objects and arrays are never flagged nullable; only primitives take nullability from
    /// InferPrimitive.
    /// </summary>
    private string InferType(
        JsonElement element,
        string parentClass,
        string jsonName,
        out bool nullable)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                {
                    // The value type comes from the first entry alone, so {"en": 1, "fr": 2} gives
                    // Dictionary<string, int>, while an object as the first value gives string.
                    if (this.IsDictionaryObject(element))
                    {
                        nullable = false;

                        var first = element.EnumerateObject().First();
                        var valueType = TypeInference.InferPrimitive(
                            first.Value,
                            _options,
                            out _ );


                        return $"Dictionary<string, {valueType}>";
                    }

                    nullable = false;
                    return ResolveClassNameConflict(parentClass + NameNormalizer.ToPascalCase(jsonName));
                }

            case JsonValueKind.Array:
                {
                    nullable = false;
                    var array = element.EnumerateArray().ToList();
                    if (array.Count == 0)
                        return "List<object>";

                    var first = array[0];

                    if (first.ValueKind == JsonValueKind.Object)
                    {
                        var itemClass = ResolveClassNameConflict(
                            parentClass +
                            NameNormalizer.ToPascalCase(jsonName) +
                            "Item");

                        return $"List<{itemClass}>";
                    }

                    // Only the first element counts: [1, "a"] becomes List<int>, and [[1]] becomes
                    // List<string>.
                    var innerType = TypeInference.InferPrimitive(
                        first,
                        _options,
                        out _);

                    return $"List<{innerType}>";
                }

            default:
                var type = TypeInference.InferPrimitive(
                    element,
                    _options,
                    out nullable);

                // A null value becomes "object?", which takes whatever the real values are.
                if (element.ValueKind == JsonValueKind.Null)
                {
                    nullable = true;
                    type = "object";
                }
                // Only strings still typed string after the Guid, decimal and date checks are
                // tracked. They are keyed by the raw JSON name, so same-named keys in different
                // classes share one set.
                if (this._options.DetectEnums &&
                    element.ValueKind == JsonValueKind.String &&
                    type == "string")
                {
                    var raw = element.GetString();

                    if (raw != null)
                    {
                        this.TrackEnumCandidate(
                            jsonName,
                            raw);
                    }
                }

                return type;
        }
    }

    private void TrackEnumCandidate(
        string jsonName,
        string value)
    {
        if (!LooksLikeEnumValue(value))
            return;

        // Values go into a set, so "active", "inactive", "active" counts as two values.
        if (!_enumCandidates.ContainsKey(jsonName))
        {
            _enumCandidates[jsonName] = [];
        }

        _enumCandidates[jsonName].Add(value);
    }

    /// <summary>
    /// For example, "pending" passes, while "in progress" fails on the space and "v2" fails on the
    /// digit.
    /// </summary>
    private bool LooksLikeEnumValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (value.Contains("@"))
            return false;

        if (value.Contains(" "))
            return false;

        if (value.Contains("-"))
            return false;

        if (value.Any(char.IsDigit))
            return false;

        if (value.Length > 20)
            return false;

        return true;
    }

    private void FinalizeEnums()
    {
        foreach (var candidate in _enumCandidates)
        {
            var values = candidate.Value;

            // Only a key with 2 to 12 distinct values becomes an enum; the others stay strings.
            if (values.Count < 2)
                continue;

            if (values.Count > 12)
                continue;

            var enumModel = new PocoEnumModel
            {
                Name = NameNormalizer.ToPascalCase(
                    candidate.Key),

                Values = [.. values
                    .Select(NameNormalizer.ToPascalCase)]
            };

            // Keys that normalize to the same name, such as "status" and "Status", share this
            // slot, and the later one replaces the earlier.
            _enums[enumModel.Name] = enumModel;

            // Only properties with this JSON key that are still typed string are retyped, so the
            // same key typed Guid or int elsewhere keeps its type.
            foreach (var cls in _classes.Values)
            {
                foreach (var prop in cls.Properties)
                {
                    if (prop.JsonName == candidate.Key &&
                        prop.TypeName == "string")
                    {
                        prop.TypeName = enumModel.Name;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tries name, then name2, name3 and so on until one is free; with "Root" and "Root2" taken,
    /// "Root" returns "Root3".
    /// </summary>
    private string ResolveClassNameConflict(string name)
    {
        if (!_classes.ContainsKey(name))
        {
            return name;
        }

        int i = 2;

        string newName;

        do
        {
            newName = $"{name}{i}";
            i++;
        }
        while (_classes.ContainsKey(newName));

        return newName;
    }
    /// <summary>
    /// Only an object whose keys all match is a dictionary, so one key such as "id2" or "id" among
    /// ordinary names is not enough.
    /// </summary>
    private bool LooksLikeDictionaryKey(string key)
    {
        // numeric keys / generated IDs
        if (key.Any(char.IsDigit))
            return true;

        // dashed keys
        if (key.Contains("-"))
            return true;

        // uuid style
        if (Guid.TryParse(key, out _))
            return true;

        // dotted keys
        if (key.Contains("."))
            return true;

        // shortcodes etc
        if (key.Length == 2)
        {
            if (key.All(char.IsLetter))
                return true;
        }

        return false;
    }
    private bool IsDictionaryObject(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return false;

        var props = element.EnumerateObject().ToList();

        // An empty object is never a dictionary, so {} becomes a class with no properties.
        if (props.Count == 0)
            return false;

        // 3 ) WE LOOK AT THE KEYS
        bool looksLikeDictionary =
            props.All(p => LooksLikeDictionaryKey(p.Name));

        if (looksLikeDictionary)
            return true;

        return false;
    }
}
