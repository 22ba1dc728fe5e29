/*
 * Holds a company employee: profile and personal details, department, role, status, weekly-off
 * override, and the sign-in and two-factor fields for their own login. It can be soft-deleted.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class Employee : Entity, ICompanyOwned, ISoftDeletable
{
    public Guid CompanyId { get; set; }
    /// <summary>
    /// The daily and monthly reports list employees in order of this number.
    /// </summary>
    public int EmployeeNumber { get; set; }
    public string FullName { get; set; } = "";
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? JobTitle { get; set; }
    public Guid? DepartmentId { get; set; }
    /// <summary>
    /// Optional. The reports show an empty name when it is missing.
    /// </summary>
    public Department? Department { get; set; }
    public EmployeeRole Role { get; set; }
    /// <summary>
    /// New employees start Active. Only Active employees appear in the daily and monthly reports.
    /// </summary>
    public EmployeeStatus Status { get; set; } = EmployeeStatus.Active;
    public DateOnly? JoinedOn { get; set; }
    /// <summary>Replaces the company's weekly off days for this employee when set.</summary>
    public WeekDays? WeeklyOffDaysOverride { get; set; }
    public string? NationalId { get; set; }
    public DateOnly? BirthDate { get; set; }
    public string? Gender { get; set; }
    public string? Nationality { get; set; }
    public string? Address { get; set; }
    public string? EmergencyContactName { get; set; }
    public string? EmergencyContactPhone { get; set; }
    public string? Notes { get; set; }

    public string PasswordHash { get; set; } = "";
    public bool MustChangePassword { get; set; }
    /// <summary>
    /// Each new instance gets a fresh 32-character hexadecimal GUID without hyphens.
    /// </summary>
    public string SecurityStamp { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime? LastLoginAt { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public string? TwoFactorSecret { get; set; }
    public string? TwoFactorRecoveryCodes { get; set; }
    public DateTime? PrivacyConsentAt { get; set; }
    /// <summary>
    /// Stores which policy document was accepted and when.
    /// </summary>
    public Guid? AcceptedPolicyDocumentId { get; set; }
    public DateTime? PolicyAcceptedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}
