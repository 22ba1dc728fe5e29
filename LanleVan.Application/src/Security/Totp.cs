using System.Security.Cryptography;
using LanleVan.Application.Common;
using OtpNet;

namespace LanleVan.Application.Security;

/// <summary>Authenticator-app codes (RFC 6238, 6 digits, 30 s) and one-shot recovery codes.</summary>
public static class Totp
{
    public static string NewSecret() => Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));

    public static string Uri(string issuer, string account, string secret) =>
        new OtpUri(OtpType.Totp, secret, account, issuer).ToString();

    /// <summary>Accepts the code of the current step and of one step either side, for clock drift.</summary>
    public static bool Verify(string secret, string? code, DateTime utcNow)
    {
        code = (code ?? "").Replace(" ", "").Trim();
        if (code.Length != 6 || !code.All(char.IsAsciiDigit)) return false;
        return new OtpNet.Totp(Base32Encoding.ToBytes(secret))
            .VerifyTotp(utcNow, code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);
    }

    public static List<string> NewRecoveryCodes() =>
        Enumerable.Range(0, 10).Select(_ =>
        {
            var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
            return hex[..5] + "-" + hex[5..];
        }).ToList();

    /// <summary>Case, spaces and dashes do not matter.</summary>
    public static string HashRecoveryCode(string code) =>
        Tokens.Sha256(code.Trim().ToLowerInvariant().Replace("-", "").Replace(" ", ""));
}
