/*
 * A named HMAC setting that bundles the algorithm, the key and output encodings, and a message
 * template.
 */
namespace API_Inspector;

public interface IHmacPreset
{
    string Name { get; }

    HmacAlgorithm Algorithm { get; }

    KeyFormat KeyFormat { get; }

    OutputFormat OutputFormat { get; }

    string MessageTemplate { get; }
}
