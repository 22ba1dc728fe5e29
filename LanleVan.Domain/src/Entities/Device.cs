/*
 * Holds a device seen by a company, keyed by fingerprint. It records an optional employee link, a
 * block flag, the approval state, and first and last sighting times.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Enums;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

public class Device : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public string Fingerprint { get; set; } = "";
    /// <summary>
    /// Nullable, so a device need not be linked to an employee.
    /// </summary>
    public Guid? EmployeeId { get; set; }
    public string? Platform { get; set; }
    public string? UserAgent { get; set; }
    public string? Label { get; set; }
    public bool IsBlocked { get; set; }
    public DeviceApproval Approval { get; set; }
    public DateTime FirstSeenAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? ReviewedByName { get; set; }
}
