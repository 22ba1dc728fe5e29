/*
 * Hashes and verifies passwords through one static Identity PasswordHasher that is given no user
 * object, so a hash never depends on any account. Validate returns an Arabic message for the first
 * rule a new password breaks, or null when it passes. GenerateTemporary builds twelve-character
 * passwords from cryptographic randomness.
 */
namespace LanleVan.Infrastructure.Security;

using System.Security.Cryptography;
using LanleVan.Application.Abstractions;
using Microsoft.AspNetCore.Identity;

/// <summary>Salted, slow password hashes (ASP.NET Core Identity's PBKDF2 format).</summary>
public class PasswordService : IPasswordService
{
    private static readonly PasswordHasher<object> Hasher = new();
    private const string Letters = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Digits = "23456789";

    public string Hash(string password) => Hasher.HashPassword(null!, password);

    /// <summary>A malformed or empty stored hash verifies as false instead of throwing.</summary>
    public bool Verify(string hash, string password)
    {
        if (string.IsNullOrEmpty(hash) || password == null) return false;
        // Any result other than Failed counts as a match, and that includes SuccessRehashNeeded.
        try { return Hasher.VerifyHashedPassword(null!, hash, password) != PasswordVerificationResult.Failed; }
        catch (FormatException) { return false; }
    }

    public string? Validate(string password)
    {
        // The rules are checked in order, so only the first failing rule's message is returned.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            return "كلمة المرور يجب أن تكون 8 أحرف على الأقل.";
        if (password.Length > 128) return "كلمة المرور طويلة جداً.";
        // char.IsLetter and char.IsDigit are Unicode-wide, so Arabic letters count as letters.
        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            return "كلمة المرور يجب أن تحتوي على أحرف وأرقام.";
        return null;
    }

    /// <summary>Ten letters and two digits, shuffled.</summary>
    public string GenerateTemporary()
    {
        // This draws 10 of the 47 letters and 2 of the 8 digits. Shuffling then spreads the
        // digits, which would otherwise always come last. The 12-character result always passes
        // Validate.
        var chars = Enumerable.Range(0, 10).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)])
            .Concat(Enumerable.Range(0, 2).Select(_ => Digits[RandomNumberGenerator.GetInt32(Digits.Length)]))
            .ToArray();
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }
}
