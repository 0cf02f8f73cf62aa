/*
 * Which HMAC hash function to use: SHA-1, SHA-256 or SHA-512.
 */
namespace API_Inspector;

public enum HmacAlgorithm
{
    HmacSha1 = 0,
    HmacSha256 = 1,
    HmacSha512 = 2,
}
