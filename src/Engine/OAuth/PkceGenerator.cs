using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Engine.OAuth;

public static class PkceGenerator
{
    /// <summary>
    /// PKCE verifiers must be 43 to 128 characters from the unreserved set below.
    /// </summary>
    private const int CodeVerifierLength = 64;
    private const string ValidCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

    /// <summary>
    /// Generates a cryptographically random code verifier for PKCE
    /// </summary>
    public static string GenerateCodeVerifier()
    {
        var sb = new StringBuilder(CodeVerifierLength);

        for (int i = 0; i < CodeVerifierLength; i++)
        {
            // GetInt32 picks each character evenly from the 66, with no modulo bias.
            sb.Append(ValidCharacters[RandomNumberGenerator.GetInt32(ValidCharacters.Length)]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Generates the code challenge from the code verifier using SHA256
    /// </summary>
    public static string GenerateCodeChallenge(string codeVerifier)
    {
        if (string.IsNullOrEmpty(codeVerifier))
            throw new ArgumentException("Code verifier cannot be empty.", nameof(codeVerifier));

        using (var sha256 = SHA256.Create())
        {
            // Create SHA256 hash of the code verifier
            var challengeBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));

            // Convert to base64url encoding (no padding, URL-safe)
            return Base64UrlEncode(challengeBytes);
        }
    }

    /// <summary>
    /// Generates both code verifier and challenge as a pair
    /// </summary>
    public static (string codeVerifier, string codeChallenge) GenerateCodePair()
    {
        var verifier = GenerateCodeVerifier();
        var challenge = GenerateCodeChallenge(verifier);
        return (verifier, challenge);
    }

    /// <summary>
    /// Encodes bytes using base64url encoding (RFC 4648)
    /// </summary>
    private static string Base64UrlEncode(byte[] data)
    {
        // A 32-byte hash is 44 base64 characters with one '=', leaving 43 after the trim.
        return Convert.ToBase64String(data)
            .Replace("+", "-")      // Replace + with -
            .Replace("/", "_")      // Replace / with _
            .TrimEnd('=');          // Remove padding
    }

    /// <summary>
    /// Decodes a base64url encoded string back to bytes
    /// </summary>
    public static byte[] Base64UrlDecode(string base64url)
    {
        if (string.IsNullOrEmpty(base64url))
            throw new ArgumentException("Base64url string cannot be empty.", nameof(base64url));

        var base64 = base64url
            .Replace("-", "+")
            .Replace("_", "/");

        // Add padding
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
        }

        return Convert.FromBase64String(base64);
    }
}
