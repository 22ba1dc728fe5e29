/*
 * Holds an account for the platform itself rather than for a company. It stores the role,
 * credentials, a primary-account flag, two-factor settings and recovery contacts.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;

namespace LanleVan.Domain.Entities;

public class PlatformUser : Entity
{
    public string Email { get; set; } = "";
    public string FullName { get; set; } = "";
    public PlatformRole Role { get; set; }
    public string PasswordHash { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public bool IsPrimary { get; set; }
    /// <summary>
    /// Each new instance gets a fresh 32-character hexadecimal GUID without hyphens.
    /// </summary>
    public string SecurityStamp { get; set; } = Guid.NewGuid().ToString("N");
    public string? Language { get; set; }
    public DateTime? LastLoginAt { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public string? TwoFactorSecret { get; set; }
    public string? TwoFactorRecoveryCodes { get; set; }
    public string? RecoveryEmail { get; set; }
    public string? RecoveryPhone { get; set; }
    public DateTime? PhoneVerifiedAt { get; set; }
}
