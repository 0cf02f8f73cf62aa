/*
 * An immutable pair of a token kind and the exact text it matched.
 */
namespace SyntaxHilite.Controls;

public readonly struct JsonToken
{
    public JsonToken(JsonTokenKind kind, string value)
    {
        Kind = kind;
        Value = value;
    }

    public JsonTokenKind Kind { get; }
    public string Value { get; }
}
