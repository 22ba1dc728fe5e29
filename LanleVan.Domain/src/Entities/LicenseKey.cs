/*
 * Holds the central record of one company's issued licence: its terms and fingerprint, issuer and
 * revocation time. It also keeps the latest sync data reported for the licence, such as machine,
 * app version, row counts and error.
 */
using LanleVan.Domain.Common;
using LanleVan.Domain.Interfaces;

namespace LanleVan.Domain.Entities;

/// <summary>The central record of an issued licence; its terms, not the client's copy, are judged.</summary>
public class LicenseKey : Entity, ICompanyOwned
{
    public Guid CompanyId { get; set; }
    public string Key { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string PlanCode { get; set; } = "";
    public int MaxEmployees { get; set; }
    public DateTime ExpiresAt { get; set; }
    public int GraceDays { get; set; }
    public string? Note { get; set; }
    public Guid? IssuedByPlatformUserId { get; set; }
    /// <summary>
    /// Set when the licence is revoked.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public string? MachineName { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>
    /// Row counts pushed and pulled in the last sync.
    /// </summary>
    public int? LastPushedRows { get; set; }
    public int? LastPulledRows { get; set; }
    public string? LastSyncError { get; set; }
}
