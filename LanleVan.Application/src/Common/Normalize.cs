using System.Text.RegularExpressions;

namespace LanleVan.Application.Common;

public static partial class Normalize
{
    public static string Email(string? email) => (email ?? "").Trim().ToLowerInvariant();

    public static string CompanyCode(string? code) => (code ?? "").Trim().ToLowerInvariant();

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    public static partial Regex EmailRegex();

    /// <summary>3–30 characters: lower-case English letters, digits or '-', not starting with '-'.</summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{2,29}$")]
    public static partial Regex CompanyCodeRegex();

    /// <summary>Codes that name the platform's own pages and services.</summary>
    public static readonly IReadOnlySet<string> ReservedCompanyCodes = new HashSet<string>
    {
        "admin", "api", "app", "platform", "login", "public", "support", "system", "www", "mail",
    };
}
