namespace LanleVan.Infrastructure.Security;

using LanleVan.Application.Abstractions;
using Microsoft.AspNetCore.DataProtection;

/// <summary>Secrets at rest (2FA seeds) through ASP.NET Core Data Protection.</summary>
public class SecretProtector : ISecretProtector
{
    private readonly IDataProtector _protector;

    public SecretProtector(IDataProtectionProvider provider) { _protector = provider.CreateProtector("LanleVan.Secrets"); }

    public string Protect(string plain) => _protector.Protect(plain);

    /// <summary>Null stays null: an account without a stored secret.</summary>
    public string Unprotect(string cipher) => cipher is null ? null! : _protector.Unprotect(cipher);
}
