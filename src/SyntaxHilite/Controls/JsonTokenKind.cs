/*
 * Categories for classifying JSON tokens, with Unknown for anything that matches no other kind.
 */
namespace SyntaxHilite.Controls;

public enum JsonTokenKind
{
    Whitespace = 0,
    Key = 1,
    String = 2,
    Number = 3,
    Keyword = 4,
    Punctuation = 5,
    Unknown = 6,
}
