/*
 * Output encoding choices: lowercase hex, uppercase hex or Base64.
 */
namespace API_Inspector;

public enum OutputFormat
{
    HexLower = 0,
    HexUpper = 1,
    Base64 = 2,
}
