/*
 * Carries a snapshot of local licence and sync state as plain settable properties; nothing here
 * computes or cross-checks values, so whoever fills it keeps DaysLeft, Expired, InGrace and
 * GraceEndsAt consistent.
 */
using LanleVan.Application.Licensing;

namespace LanleVan.Application.Services;

public sealed class LocalStatus
{
    public bool Enabled { get; set; }
    public bool Activated { get; set; }
    public LicensePayload? License { get; set; }
    public DateTime? GraceEndsAt { get; set; }
    public int DaysLeft { get; set; }
    public bool Expired { get; set; }
    public bool InGrace { get; set; }
    public bool Revoked { get; set; }
    public bool ClockTampered { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public DateTime? LastPullCursor { get; set; }
    public DateTime? LastPushCursor { get; set; }
    public string? LastError { get; set; }
    public int LastPushed { get; set; }
    public int LastPulled { get; set; }
    /// <summary>
    /// Strings default to empty rather than null.
    /// </summary>
    public string CentralUrl { get; set; } = "";
    public string AppVersion { get; set; } = "";
}
