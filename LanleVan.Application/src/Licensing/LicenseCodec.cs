/*
 * Builds and checks signed licence text. Sign serialises the payload and signs its encoded text.
 * Peek decodes the payload without any key. Verify calls Peek first and then checks the signature
 * over the same encoded part.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanleVan.Application.Common;

namespace LanleVan.Application.Licensing;

/// <summary>
/// The licence text: base64url(JSON payload) "." base64url(ECDSA P-256 SHA-256 signature of the
/// payload part).
/// </summary>
public static class LicenseCodec
{
    public static string Sign(LicensePayload payload, ECDsa key)
    {
        // The signature covers the ASCII bytes of the base64url text, not the raw JSON, so Verify
        // must pass parts[0] exactly as received.
        var body = Encode(JsonSerializer.SerializeToUtf8Bytes(payload));
        return body + "." + Encode(key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256));
    }

    /// <summary>The payload as written, without checking the signature; null when unreadable.</summary>
    public static LicensePayload? Peek(string? text)
    {
        // Text with no dot or with more than one dot is rejected. Surrounding whitespace is
        // trimmed first.
        var parts = (text ?? "").Trim().Split('.');
        if (parts.Length != 2) return null;
        // Bad base64 or bad JSON yields null instead of throwing. A JSON literal null also
        // deserialises to null.
        try { return JsonSerializer.Deserialize<LicensePayload>(Decode(parts[0])); }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    public static (LicensePayload? Payload, string? Error) Verify(string? text, ECDsa key)
    {
        var parts = (text ?? "").Trim().Split('.');
        // The format check runs before the signature check, so unreadable text never reaches
        // VerifyData.
        var payload = Peek(text);
        if (payload == null) return (null, "صيغة الترخيص غير صحيحة.");
        try
        {
            // A malformed signature part throws FormatException, which is reported as a format
            // error rather than as a bad signature.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Decode(parts[1]), HashAlgorithmName.SHA256))
                return (null, "توقيع الترخيص غير صالح.");
        }
        catch (FormatException) { return (null, "صيغة الترخيص غير صحيحة."); }
        return (payload, null);
    }

    /// <summary>
    /// Takes the first 16 characters of Tokens.Sha256 over the trimmed text and upper-cases them.
    /// Copies of a licence that differ only in surrounding whitespace share one fingerprint.
    /// </summary>
    public static string Fingerprint(string text) => Tokens.Sha256(text.Trim())[..16].ToUpperInvariant();

    private static string Encode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding that Encode strips. For example, 22 characters need (4 - 2) % 4
        // = 2 pad characters, and 24 need none. A length that is 1 more than a multiple of 4 is
        // never valid base64 and throws FormatException.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
