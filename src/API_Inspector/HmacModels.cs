/*
 * Computes HMAC signatures from a ViewModels.HmacState. HmacEngine.Compute builds the string to
 * sign from the message and an optional template, then calls HmacSignatureHelper, which decodes
 * the key, hashes the UTF-8 bytes and formats the digest. The outcome comes back as an immutable
 * HmacResult holding the signature or error text, lengths and a shortened preview. HmacPreset
 * holds a named combination of algorithm, formats and template.
 */
using Engine;
using System;
using System.Security.Cryptography;
using System.Text;

namespace API_Inspector
{
    /// <summary>
    /// Success with an empty Signature means no key was given; a false Success means signing threw,
    /// and Error holds the exception message.
    /// </summary>
    public sealed class HmacResult
    {
        public bool Success { get; }
        public string Signature { get; }
        public string Error { get; }
        public int MessageLength { get; }
        public int SignatureLength { get; }
        public string StringToSignPreview { get; }

        public HmacResult(
            bool success,
            string signature,
            string error,
            int messageLength,
            int signatureLength,
            string stringToSignPreview)
        {
            Success = success;
            Signature = signature;
            Error = error;
            MessageLength = messageLength;
            SignatureLength = signatureLength;
            StringToSignPreview = stringToSignPreview;
        }
    }

    /// <summary>
    /// Immutable; a null name throws ArgumentNullException.
    /// </summary>
    public sealed class HmacPreset : IHmacPreset
    {
        public string Name { get; }
        public HmacAlgorithm Algorithm { get; }
        public KeyFormat KeyFormat { get; }
        public OutputFormat OutputFormat { get; }
        public string MessageTemplate { get; }

        public HmacPreset(
            string name,
            HmacAlgorithm algorithm,
            KeyFormat keyFormat,
            OutputFormat outputFormat,
            string messageTemplate)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Algorithm = algorithm;
            KeyFormat = keyFormat;
            OutputFormat = outputFormat;
            // A null template becomes empty, which HmacEngine treats as signing the raw message.
            MessageTemplate = messageTemplate ?? string.Empty;
        }
    }

    public sealed class HmacEngine
    {
        public HmacResult Compute(ViewModels.HmacState state)
        {
            if (state == null)
                throw new ArgumentNullException(nameof(state));

            var message = state.Message ?? string.Empty;
            // A blank template signs the message itself; otherwise each "{message}" is replaced by
            // an ordinal, case-sensitive match. Template "ts:{message}" with message "abc" signs
            // "ts:abc", and a template without the placeholder signs the template alone.
            var stringToSign = string.IsNullOrWhiteSpace(state.MessageTemplate)
                ? message
                : state.MessageTemplate.Replace("{message}", message, StringComparison.Ordinal);
            var previewBase = CreatePreview(stringToSign);

            // A blank key returns success with an empty signature instead of failing, so the
            // result still carries the preview and message length.
            if (string.IsNullOrWhiteSpace(state.SecretKey))
            {
                return new HmacResult(
                    success: true,
                    signature: string.Empty,
                    error: null,
                    messageLength: message.Length,
                    signatureLength: 0,
                    stringToSignPreview: previewBase);
            }

            try
            {
                // Malformed Base64 or hex keys and unsupported enum values throw here and are
                // turned into a failed result by the catch.
                var signature = HmacSignatureHelper.Generate(
                    state.Algorithm,
                    state.SecretKey,
                    state.KeyFormat,
                    stringToSign,
                    state.OutputFormat);

                // MessageLength is the raw message's length in chars, not the length of
                // stringToSign or of its UTF-8 bytes.
                return new HmacResult(
                    success: true,
                    signature: signature,
                    error: null,
                    messageLength: message.Length,
                    signatureLength: signature.Length,
                    stringToSignPreview: previewBase);
            }
            catch (Exception ex)
            {
                // prod-safe: never crash UI
                return new HmacResult(
                    success: false,
                    signature: null,
                    error: ex.Message,
                    messageLength: message.Length,
                    signatureLength: 0,
                    stringToSignPreview: previewBase);
            }
        }

        /// <summary>
        /// Shows the string that is signed: the message, or the template with {message} replaced.
        /// </summary>
        private static string CreatePreview(string preview)
        {
            // Longer strings are cut to 117 chars plus "...", so the preview never exceeds 120; a
            // 200-char string becomes 117 + 3 = 120.
            if (preview.Length <= 120)
                return preview;

            return preview.Substring(0, 117) + "...";
        }
    }

    public static class HmacSignatureHelper
    {
        public static string Generate(
            HmacAlgorithm algorithm,
            string secret,
            KeyFormat keyFormat,
            string message,
            OutputFormat outputFormat)
        {
            // The key is decoded first, so a bad key fails before the message is encoded or any
            // HMAC is created.
            var key = DecodeKey(secret, keyFormat);
            var data = Encoding.UTF8.GetBytes(message);

            using var hmac = CreateHmac(algorithm, key);
            var hash = hmac.ComputeHash(data);

            return FormatOutput(hash, outputFormat);
        }

        /// <summary>
        /// Text keys are their UTF-8 bytes; Base64 and Hex use the framework parsers, which throw
        /// FormatException on bad input such as odd-length hex.
        /// </summary>
        private static byte[] DecodeKey(string secret, KeyFormat format)
        {
            return format switch
            {
                KeyFormat.Text => Encoding.UTF8.GetBytes(secret),
                KeyFormat.Base64 => Convert.FromBase64String(secret),
                KeyFormat.Hex => Convert.FromHexString(secret),
                _ => throw new NotSupportedException("Unsupported key format")
            };
        }

        /// <summary>
        /// The caller's using disposes the returned HMAC.
        /// </summary>
        private static HMAC CreateHmac(HmacAlgorithm algorithm, byte[] key)
        {
            return algorithm switch
            {
                HmacAlgorithm.HmacSha1 => new HMACSHA1(key),
                HmacAlgorithm.HmacSha256 => new HMACSHA256(key),
                HmacAlgorithm.HmacSha512 => new HMACSHA512(key),
                _ => throw new NotSupportedException("Unsupported HMAC algorithm")
            };
        }

        /// <summary>
        /// Hex gives two chars per byte and Base64 four per three bytes, so a 32-byte SHA-256
        /// digest yields 64 hex chars or 44 Base64 chars.
        /// </summary>
        private static string FormatOutput(byte[] hash, OutputFormat format)
        {
            return format switch
            {
                OutputFormat.HexLower => Convert.ToHexString(hash).ToLowerInvariant(),
                OutputFormat.HexUpper => Convert.ToHexString(hash),
                OutputFormat.Base64 => Convert.ToBase64String(hash),
                _ => throw new NotSupportedException("Unsupported output format")
            };
        }
    }
}
