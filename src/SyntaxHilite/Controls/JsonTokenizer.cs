/*
 * Splits text into tokens for highlighting with one regex whose alternatives are tried left to
 * right at each position. Whitespace runs and any leftover character also become tokens, so
 * joining the token values gives back the input text.
 */
using System.Text.RegularExpressions;

namespace SyntaxHilite.Controls;

public static class JsonTokenizer
{
    private static readonly Regex _regex =
        new(
            "(?<Key>\"(?:[^\"\\\\]|\\\\.)*\")(?=\\s*:)|" +
            "(?<String>\"(?:[^\"\\\\]|\\\\.)*\")|" +
            "(?<Number>-?(?:0|[1-9]\\d*)(?:\\.\\d+)?(?:[eE][+-]?\\d+)?)|" +
            "(?<Keyword>true|false|null)|" +
            "(?<Punctuation>[{}\\[\\]:,])|" +
            "(?<Whitespace>\\s+)|" +
            "(?<Unknown>.)",
            RegexOptions.Compiled | RegexOptions.ExplicitCapture);

    public static List<JsonToken> Tokenize(string text)
    {
        var tokens = new List<JsonToken>();

        if (string.IsNullOrEmpty(text))
            return tokens;

        foreach (Match match in _regex.Matches(text))
        {
            // Unknown stays in place when only the last, single-character alternative matched.
            JsonTokenKind kind = JsonTokenKind.Unknown;

            if (match.Groups["Key"].Success)
                kind = JsonTokenKind.Key;
            else if (match.Groups["String"].Success)
                kind = JsonTokenKind.String;
            else if (match.Groups["Number"].Success)
                kind = JsonTokenKind.Number;
            else if (match.Groups["Keyword"].Success)
                kind = JsonTokenKind.Keyword;
            else if (match.Groups["Punctuation"].Success)
                kind = JsonTokenKind.Punctuation;
            else if (match.Groups["Whitespace"].Success)
                kind = JsonTokenKind.Whitespace;

            tokens.Add(new JsonToken(kind, match.Value));
        }

        return tokens;
    }
}
