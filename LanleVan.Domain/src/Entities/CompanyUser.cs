/*
 * Holds a user account belonging to one company, with its role, credentials, sign-in state,
 * two-factor settings and recovery contacts. It can be soft-deleted through DeletedAt.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class CompanyUser : Entity, ICompanyOwned, ISoftDeletable
{
    public Guid CompanyId { get; set; }
    public Company Company { get; set; } = null!;
    public string Email { get; set; } = "";
    public string FullName { get; set; } = "";
    public CompanyUserRole Role { get; set; }
    public string PasswordHash { get; set; } = "";
    /// <summary>
    /// New accounts start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool MustChangePassword { get; set; }
    public DateTime? EmailVerifiedAt { get; set; }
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
    public DateTime? DeletedAt { get; set; }
}
