/*
 * How a key string is encoded: plain text, Base64 or hexadecimal.
 */
namespace API_Inspector;

public enum KeyFormat
{
    Text = 0,
    Base64 = 1,
    Hex = 2,
}
